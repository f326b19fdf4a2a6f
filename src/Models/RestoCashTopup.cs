/*
 * Describes a cash top-up by total amount, with optional description and staff name.
 */
namespace Ralvelia.Models
{
    public class RestoCashTopup
    {
        public double totalAmount { get; set; }
        public string? description { get; set; }
        public string? merchantStaffName { get; set; }
    }
}
