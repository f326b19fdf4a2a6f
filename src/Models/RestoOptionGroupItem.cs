/*
 * Represents one selectable option with price amount, availability and tax data, plus JSON-ignored
 * fields that hold validation flags and selection state on the client only.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class RestoOptionGroupItem
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public decimal? amount { get; set; }
        public int? sortIndex { get; set; }
        public bool? preventMoreThanOne { get; set; }
        public bool? isAvailable { get; set; }
        public string? unavailableUntil { get; set; }
        public bool? availableNow { get; set; }
        public string? unit { get; set; }
        public decimal? vatRate { get; set; }
        public long? linkedDishId { get; set; }

        /// <summary>
        /// Validation flags default to true, so a new item counts as valid until a check sets one
        /// false.
        /// </summary>
        [JsonIgnore]
        public bool nameValid { get; set; } = true;

        [JsonIgnore]
        public bool amountValid { get; set; } = true;

        [JsonIgnore]
        public bool sortIndexValid { get; set; } = true;

        [JsonIgnore]
        public bool vatRateValid { get; set; } = true;

        /// <summary>
        /// Selected quantity starts at 1 rather than 0, and like the fields below it is never
        /// serialized.
        /// </summary>
        [JsonIgnore]
        public int checkedQuantity { get; set; } = 1;

        [JsonIgnore]
        public long groupId { get; set; }

        [JsonIgnore]
        public bool checkedItem { get; set; }

        /// <summary>
        /// Unlike RestoDish, a null isAvailable counts as available; only an explicit false, with
        /// availableNow not true, makes the item unavailable.
        /// </summary>
        [JsonIgnore]
        public bool IsAvailableNow => availableNow == true || isAvailable != false;
    }
}
