/*
 * Asks whether a discount code applies to a cart, giving the cart total, an optional separate
 * total for the minimum-order check, and the customer by email, contact book id or phone.
 */
namespace Ralvelia.Models
{
    public class RestoDiscountCheckRequest
    {
        public string selectedDiscountCode { get; set; } = string.Empty;
        public decimal totalShoppingCartAmount { get; set; }
        public decimal? totalForCheckMinimumOrderAmount { get; set; }
        public string forEmail { get; set; } = string.Empty;
        public long? forContactBookId { get; set; }
        public RestoOrder? restoOrder { get; set; }
        public string? phoneNumber { get; set; }
    }
}
