/*
 * Menu rows from the admin menu endpoint, deserialized with a food-cost ratio computed on read.
 * RestoAdminMenuResponse offers four alternative list keys; which one gets filled depends on the
 * JSON that arrives.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Inventory
{
    public class RestoAdminMenu
    {
        [JsonPropertyName("itemName")]
        public string ItemName { get; set; }

        [JsonPropertyName("priceInMin")]
        public double? PriceInMin { get; set; }

        [JsonPropertyName("priceCost")]
        public double? PriceCost { get; set; }

        [JsonPropertyName("allowManualPriceCost")]
        public bool? AllowManualPriceCost { get; set; }

        [JsonPropertyName("connectorIdx")]
        public string ConnectorIdx { get; set; }

        [JsonIgnore]
        public string CostRatioDisplay
        {
            get
            {
                var ratio = GetCostRatioPercent();
                // A null ratio means there is no positive selling price, so the row shows "FREE"
                // instead of a percentage.
                if (ratio == null) return "FREE";
                return $"{ratio:F2}%";
            }
        }

        [JsonIgnore]
        public bool IsHighCostRatio
        {
            get
            {
                var ratio = GetCostRatioPercent();
                // Strictly above 40 percent: a ratio of exactly 40.00 is not flagged.
                return ratio != null && ratio > 40;
            }
        }

        [JsonIgnore]
        public bool IsManualCost => AllowManualPriceCost == true;

        public double? GetCostRatioPercent()
        {
            var priceInMin = PriceInMin ?? 0;
            if (priceInMin <= 0) return null;
            return (PriceCost ?? 0) / priceInMin * 100.0;
        }
    }

    public class RestoAdminMenuResponse
    {
        [JsonPropertyName("content")]
        public List<RestoAdminMenu> Content { get; set; }

        [JsonPropertyName("items")]
        public List<RestoAdminMenu> Items { get; set; }

        [JsonPropertyName("data")]
        public List<RestoAdminMenu> Data { get; set; }

        [JsonPropertyName("menu")]
        public List<RestoAdminMenu> Menu { get; set; }
    }
}
