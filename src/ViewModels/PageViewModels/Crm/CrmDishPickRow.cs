using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels.Crm
{
    /// <summary>
    /// Một dòng trong hộp thoại chọn món: hoặc là <b>tên danh mục</b>
    /// hoặc <b>một món</b> (đã chọn / chưa).
    /// </summary>
    public sealed class CrmDishPickRow
    {
        /// <summary>
        /// The constructor is private so rows come only from Category or ForDish, keeping name and
        /// dish mutually exclusive.
        /// </summary>
        private CrmDishPickRow(string? categoryName, RestoDish? dish, bool selected)
        {
            CategoryName = categoryName;
            Dish = dish;
            IsSelected = selected;
        }

        public static CrmDishPickRow Category(string name) => new CrmDishPickRow(name, null, false);

        public static CrmDishPickRow ForDish(RestoDish dish, bool selected) =>
            new CrmDishPickRow(null, dish, selected);

        /// <summary>
        /// A row is a category exactly when it has no dish, so a category heading never carries a
        /// dish or a selected state.
        /// </summary>
        public bool IsCategory => Dish == null;

        /// <summary>Tên danh mục (nếu <see cref="IsCategory"/>).</summary>
        public string? CategoryName { get; }

        public RestoDish? Dish { get; }
        public bool IsSelected { get; }

        /// <summary>
        /// Category rows yield an empty name rather than null, so bindings get a string.
        /// </summary>
        public string Name => Dish?.name ?? string.Empty;

        public string PriceText => CrmFormat.FormatVnd(Dish?.price);

        /// <summary>URL ảnh món; null nếu không có.</summary>
        public string? ImageUrl =>
            !string.IsNullOrWhiteSpace(Dish?.imageUrl) ? Dish.imageUrl : null;
    }
}
