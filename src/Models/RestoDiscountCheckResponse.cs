/*
 * Answers a discount check with a status flag, the code and amount applied, its type, an error
 * text, and the dish ids the discount covered.
 */
namespace Ralvelia.Models
{
    public class RestoDiscountCheckResponse
    {
        public bool status { get; set; }
        public string? selectedDiscountCode { get; set; }
        public decimal? appliedAmount { get; set; }
        public string? restoDiscountType { get; set; }
        public bool? isShippingDiscount { get; set; }
        public string? error { get; set; }
        public List<long> appliedSpecificBuyDishIds { get; set; } = new();
    }
}
