/*
 * Carries a phone number for a discount lookup, empty by default.
 */
namespace Ralvelia.Models
{
    public class RestoDiscountForPhoneRequest
    {
        public string phoneNumber { get; set; } = string.Empty;
    }
}
