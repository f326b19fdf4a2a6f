/*
 * Reports whether marking an order complete succeeded, with the order and a message.
 */
namespace Ralvelia.Models
{
    public class RestoMarkOrderCompleteResponse
    {
        public bool success { get; set; }
        public MerchantOrder? order { get; set; }
        public string message { get; set; } = string.Empty;
    }
}
