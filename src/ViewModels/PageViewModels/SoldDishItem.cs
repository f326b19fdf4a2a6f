/*
 * Plain data holder pairing an item name with its sold count.
 */
namespace Ralvelia.ViewModels.PageViewModels {
    public class SoldDishItem {
        public string ItemName { get; set; } = "";
        public double SellCount { get; set; }
    }
}
