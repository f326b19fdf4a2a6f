/*
 * Bundles an order with its store, a from string and an order source enum value.
 */
using Ralvelia.Models.Enum;

namespace Ralvelia.Models
{
    public class RestoOrderDeliveryInfo
    {
        public RestoOrder? restoOrder { get; set; }
        public RestoStore? restoStore { get; set; }
        public string from { get; set; } = string.Empty;
        public MerchantOrderSource orderSource { get; set; }
    }

}
