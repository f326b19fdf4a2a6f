/*
 * Represents one dish line of an order with quantity, unit and line prices, tax rate, chosen
 * options and an optional sales program link.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class RestoOrderDish
    {
        public long? category { get; set; }
        public string name { get; set; } = string.Empty;
        /// <summary>
        /// description and comment are nullable yet start empty, so a fresh line sends empty
        /// strings.
        /// </summary>
        public string? description { get; set; } = string.Empty;
        public double quantity { get; set; }
        public decimal price { get; set; }
        public decimal? discountPrice { get; set; }
        public bool? flexiblePrice { get; set; }
        public decimal? unitDiscountPrice { get; set; }
        public decimal unitPrice { get; set; }

        /// <summary>
        /// Falls back to unitPrice only when unitDiscountPrice is null; a zero unit discount price
        /// shows as 0.
        /// </summary>
        [JsonIgnore]
        public decimal DisplayUnitPrice => unitDiscountPrice ?? unitPrice;

        /// <summary>
        /// Same rule for the line total, preferring discountPrice over price.
        /// </summary>
        [JsonIgnore]
        public decimal DisplayLinePrice => discountPrice ?? price;
        public long? dishId { get; set; }
        public string? comment { get; set; } = string.Empty;
        public string unit { get; set; } = string.Empty;
        public decimal? vatRate { get; set; }
        public string originalOrderId { get; set; } = string.Empty;
        public List<RestoOrderOptionItem> restoOrderOptionItems { get; set; } = new();
        public long? salesProgramId { get; set; }

        /// <summary>
        /// Kept on the client only and never serialized.
        /// </summary>
        [JsonIgnore]
        public decimal? salesProgramOriginalUnitDiscountPrice { get; set; }
        public bool? readyForUse { get; set; }
        public bool? chargingByTimeUsage { get; set; }
    }
}
