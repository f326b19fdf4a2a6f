/*
 * Records a discount applied to an order; the two JSON-ignored fields keep the source discount id
 * and chip list index on the client only, never sent.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class RestoOrderDiscount
    {
        public string name { get; set; } = string.Empty;
        public string restoDiscountType { get; set; } = string.Empty;
        public decimal amount { get; set; }
        public bool isShippingDiscount { get; set; }
        public string originalOrderId { get; set; } = string.Empty;

        [JsonIgnore]
        public long? sourceRestoDiscountId { get; set; }

        [JsonIgnore]
        public int? sourceDiscountChipListIndex { get; set; }
    }
}
