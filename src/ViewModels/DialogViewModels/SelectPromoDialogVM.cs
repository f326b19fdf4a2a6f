using Ralvelia.Models;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.DialogViewModels
{
    /// <summary>
    /// VM cho popup chọn món ưu đãi.
    /// Toggle: Một số món chỉ được chọn tối đa 1.
    /// </summary>
    public partial class SelectPromoDialogVM : ObservableObject
    {
        [ObservableProperty] private ObservableCollection<PromoDishItem> _promoDishes = new();

        /// <summary>Kết quả: list món user chọn.</summary>
        public List<PromoDishItem> Results { get; private set; } = new();

        /// <summary>Kết quả: món user chọn.</summary>
        public PromoDishItem? Result => Results.FirstOrDefault();

        /// <summary>
        /// Compat với code cũ: single-select với 1 món đã chọn.
        /// </summary>
        public void Initialize(List<RestoSalesProgram> programs, PromoDishItem? currentSelection)
        {
            // Wraps the single selection so both overloads share one path; null means nothing is
            // pre-selected.
            Initialize(programs, currentSelection != null ? new[] { currentSelection } : System.Array.Empty<PromoDishItem>());
        }

        /// <summary>
        /// Init với danh sách món đã chọn (hỗ trợ quà tặng dùng chương trình khác nhau trong cùng 1 đơn).
        /// </summary>
        public void Initialize(List<RestoSalesProgram> programs, IReadOnlyList<PromoDishItem> currentSelection)
        {
            var all = new List<PromoDishItem>();
            foreach (var prog in programs)
            {
                foreach (var dish in prog.specificDishes ?? new List<RestoDish>())
                {
                    // Dishes without a positive id are skipped, so they can never be shown or
                    // pre-selected.
                    if (dish.id <= 0) continue; // backend chưa trả id cho món khuyến mãi

                    all.Add(new PromoDishItem
                    {
                        Dish = dish,
                        Program = prog,
                        IsFree = SalesProgramApplyHelper.IsFreeDishProgram(prog),
                        DiscountValue = SalesProgramApplyHelper.CalculateUnitDiscountValue(SalesProgramApplyHelper.GetMenuUnitPrice(dish), prog)
                    });
                }
            }
            // Sort: món miễn phí trước, rồi theo giá trị giảm giá giảm dần
            var sorted = all.OrderByDescending(d => d.IsFree).ThenByDescending(d => d.DiscountValue).ToList();
            
            // Đánh dấu pre-selection
            foreach (var sel in currentSelection)
            {
                // Matches on both dish id and program id, because the same dish can appear under
                // several programs as separate rows.
                foreach (var item in sorted.Where(d => d.Dish.id == sel.Dish.id && d.Program.id == sel.Program.id))
                {
                    item.IsSelected = true;
                }
            }

            // The collection is replaced rather than cleared, so the generated property raises one
            // change for the whole list.
            PromoDishes = new ObservableCollection<PromoDishItem>(sorted);
        }

        [RelayCommand]
        private async Task ToggleDish(PromoDishItem? item)
        {
            if (item == null) return;

            // A free dish is exclusive: selecting it clears all others, and clicking it again
            // leaves nothing selected.
            if (item.IsFree)
            {
                // Nếu click vào món miễn phí, chỉ giữ lại ĐÚNG món này (bỏ chọn tất cả các món khác).
                var wasSelected = item.IsSelected;

                // Clear tất cả các món
                foreach (var d in PromoDishes)
                {
                    d.IsSelected = false;
                }

                // Nếu đang chọn -> bỏ chọn; nếu chưa chọn -> chọn
                item.IsSelected = !wasSelected;
                return;
            }

            var program = item.Program;

            // Rule: Món miễn phí và món thường KHÔNG được chọn cùng lúc; món thường chỉ thuộc 1 chương trình
            bool hasFreeSelected = PromoDishes.Any(d => d.IsSelected && d.IsFree);
            // Only the first selected regular dish is read, since the rules below keep every
            // selected regular dish in one program.
            var currentNormalSelectedProgramId = PromoDishes.FirstOrDefault(d => d.IsSelected && !d.IsFree)?.Program.id;

            // A conflict does not warn: it clears everything and selects the clicked dish alone,
            // so switching program or leaving a free dish takes one click.
            if ((hasFreeSelected || (currentNormalSelectedProgramId.HasValue && currentNormalSelectedProgramId != program.id)))
            {
                // Nếu xung đột, gỡ bỏ các món đã chọn trước khi áp dụng lựa chọn mới
                foreach (var d in PromoDishes)
                {
                    d.IsSelected = false;
                }
                item.IsSelected = true;
                return;
            }

            // Bật/tắt bình thường
            if (item.IsSelected)
            {
                item.IsSelected = false;
                return;
            }

            // Bắt sai điều kiện theo quy tắc SalesProgram
            int selectedCount = PromoDishes.Count(d => d.IsSelected && d.Program.id == program.id);

            // A program without multiple-same-order rejects any second dish once one is already
            // selected, whatever its max count says.
            if (!SalesProgramApplyHelper.AllowsMultipleSameOrder(program) && selectedCount > 0)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    $"Chỉ được chọn 1 món ưu đãi thuộc chương trình \"{program.name}\".",
                    "Không thể chọn thêm");
                return;
            }

            int? maxDishCount = SalesProgramApplyHelper.GetMaxDishCountPerOrder(program);
            // A null max count means no per-order limit beyond the single-dish rule above.
            if (maxDishCount.HasValue && selectedCount >= maxDishCount.Value)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    $"Chỉ được chọn tối đa {maxDishCount} món ưu đãi thuộc chương trình \"{program.name}\".",
                    "Đã vượt quá số lượng cho phép");
                return;
            }

            item.IsSelected = true;
        }

        [RelayCommand]
        private void Confirm()
        {
            // Results are rebuilt only on confirm; Cancel sets them empty, so callers read nothing
            // after a cancel.
            Results = PromoDishes.Where(d => d.IsSelected).ToList();
            DialogHost.CloseDialogCommand.Execute(true, null);
        }

        [RelayCommand]
        private void Cancel()
        {
            Results = new List<PromoDishItem>();
            DialogHost.CloseDialogCommand.Execute(false, null);
        }
    }
}
