/*
 * Pairs an order id with a flag telling whether it is temporary.
 */
namespace Ralvelia.Models
{
    public class RestoOrderInfoDto
    {
        public bool temporary { get; set; }
        public string orderId { get; set; } = string.Empty;
    }
}
