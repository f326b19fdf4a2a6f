/*
 * Represents a menu dish with prices, availability, option groups and tax rate, plus computed and
 * client-only fields that are left out of JSON.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class RestoDish
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public bool available { get; set; } = true;
        public string? description { get; set; }
        public long? category { get; set; }
        public string? optionGroup { get; set; }
        public decimal price { get; set; }
        public decimal? discountPrice { get; set; }

        /// <summary>
        /// Uses the discount price whenever it is set, even when zero; price 50000 with
        /// discountPrice 45000 shows 45000, and a null discountPrice shows 50000.
        /// </summary>
        [JsonIgnore]
        public decimal DisplayPrice => discountPrice ?? price;

        public string? imageUrl { get; set; }
        public int? sortIndex { get; set; }
        public string? unavailableUntil { get; set; }
        public bool? availableNow { get; set; }

        /// <summary>
        /// True when availableNow is true or available is true, so a dish with available set stays
        /// available even when availableNow is false.
        /// </summary>
        [JsonIgnore]
        public bool IsAvailableNow => availableNow == true || available;

        public bool hideOnWeb { get; set; }
        public bool? flexiblePrice { get; set; }
        public double? minSelectedOptions { get; set; }
        public double? maxSelectedOptions { get; set; }
        public double? maxFreeSelectedOptions { get; set; }
        public string? unit { get; set; }
        public List<RestoOptionGroup> optionGroups { get; set; } = [];
        public decimal? vatRate { get; set; }
        public string? restoDishTypeEnum { get; set; }
        public bool? chargingByTimeUsage { get; set; }

        /// <summary>
        /// Client-side flag, true by default, so every dish counts as matching until something sets
        /// it false.
        /// </summary>
        [JsonIgnore]
        public bool matchedSearchQuery { get; set; } = true;
    }
}
