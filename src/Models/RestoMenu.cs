/*
 * Bundles a menu payload: dishes grouped by category, discounts, tables, surcharges and shift
 * state.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    public class RestoMenu
    {
        public List<RestoCategoryDishes> categoryDishes { get; set; } = [];
        public List<RestoDiscount> discounts { get; set; } = [];
        public List<RestoTable> tables { get; set; } = [];
        public List<RestoSurcharge> surcharges { get; set; } = [];
        public bool isTurnOnShift { get; set; }
        public RestoShift? currentShift { get; set; }

        /// <summary>
        /// Any JSON property not mapped above is stored here on deserialization and written back
        /// out on serialization.
        /// </summary>
        [JsonExtensionData]
        public Dictionary<string, object>? ExtensionData { get; set; }

    }
}
