/*
 * Search-result and refill-suggestion models. RestoInventorySearchAllResult receives ten
 * related-entity lists from JSON, and Flatten merges them into one list of rows for a grid. Each
 * row carries the display name, the JSON key of its source list as Type, and an identifier string
 * in RedirectUrl. LowInventorySuggestionDto wraps a RestoInventory with theoretical and actual
 * refill quantities and two UI-only fields, grouped by LowInventorySuggestionSummary into three
 * lists.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Inventory
{
    public class RestoInventorySearchAllResult
    {
        [JsonPropertyName("relatedInventory")]
        public List<SearchRelatedInventory> RelatedInventory { get; set; }

        [JsonPropertyName("relatedConversion")]
        public List<SearchRelatedConversion> RelatedConversion { get; set; }

        [JsonPropertyName("relatedCookConversion")]
        public List<SearchRelatedCookConversion> RelatedCookConversion { get; set; }

        [JsonPropertyName("relatedDishFormula")]
        public List<SearchRelatedDishFormula> RelatedDishFormula { get; set; }

        [JsonPropertyName("relatedRestoAdminMenu")]
        public List<SearchRelatedMenu> RelatedRestoAdminMenu { get; set; }

        [JsonPropertyName("relatedGrabMenu")]
        public List<SearchRelatedMenu> RelatedGrabMenu { get; set; }

        [JsonPropertyName("relatedSpfMenu")]
        public List<SearchRelatedMenu> RelatedSpfMenu { get; set; }

        [JsonPropertyName("relatedBefoodMenu")]
        public List<SearchRelatedMenu> RelatedBefoodMenu { get; set; }

        [JsonPropertyName("relatedKDeliveryMenu")]
        public List<SearchRelatedMenu> RelatedKDeliveryMenu { get; set; }

        [JsonPropertyName("relatedXanhMenu")]
        public List<SearchRelatedMenu> RelatedXanhMenu { get; set; }

        /// <summary>Danh sách phẳng cho DataGrid (Name + Type), thứ tự như JSON.</summary>
        public List<InventorySearchRow> Flatten()
        {
            // The output order is fixed by the loops below: inventory, conversion, cook
            // conversion, dish formula, then the six menu lists. Within each list, the JSON order
            // is kept.
            var rows = new List<InventorySearchRow>();
            // A null list is replaced by an empty one, so a missing key simply adds no rows. Null
            // names and ids become "", so no row field is null.
            foreach (var x in RelatedInventory ?? new List<SearchRelatedInventory>())
                rows.Add(new InventorySearchRow { Name = x.Name ?? "", Type = "relatedInventory", RedirectUrl = x.Id?.ToString() ?? "" });
            // Conversions take their identifier from InventoryId, while cook conversions and dish
            // formulas use their own Id.
            foreach (var x in RelatedConversion ?? new List<SearchRelatedConversion>())
                rows.Add(new InventorySearchRow { Name = x.InventoryName ?? "", Type = "relatedConversion", RedirectUrl = x.InventoryId?.ToString() ?? "" });
            foreach (var x in RelatedCookConversion ?? new List<SearchRelatedCookConversion>())
                rows.Add(new InventorySearchRow { Name = x.InventoryName ?? "", Type = "relatedCookConversion", RedirectUrl = x.Id?.ToString() ?? "" });
            foreach (var x in RelatedDishFormula ?? new List<SearchRelatedDishFormula>())
                rows.Add(new InventorySearchRow { Name = x.DishName ?? "", Type = "relatedDishFormula", RedirectUrl = x.Id?.ToString() ?? "" });
            // Menu rows use ConnectorIdx as the identifier instead of a numeric id. All six menu
            // sources share the SearchRelatedMenu shape and differ only in Type.
            foreach (var x in RelatedRestoAdminMenu ?? new List<SearchRelatedMenu>())
                rows.Add(new InventorySearchRow { Name = x.ItemName ?? "", Type = "relatedRestoAdminMenu", RedirectUrl = x.ConnectorIdx ?? "" });
            foreach (var x in RelatedGrabMenu ?? new List<SearchRelatedMenu>())
                rows.Add(new InventorySearchRow { Name = x.ItemName ?? "", Type = "relatedGrabMenu", RedirectUrl = x.ConnectorIdx ?? "" });
            foreach (var x in RelatedSpfMenu ?? new List<SearchRelatedMenu>())
                rows.Add(new InventorySearchRow { Name = x.ItemName ?? "", Type = "relatedSpfMenu", RedirectUrl = x.ConnectorIdx ?? "" });
            foreach (var x in RelatedBefoodMenu ?? new List<SearchRelatedMenu>())
                rows.Add(new InventorySearchRow { Name = x.ItemName ?? "", Type = "relatedBefoodMenu", RedirectUrl = x.ConnectorIdx ?? "" });
            foreach (var x in RelatedKDeliveryMenu ?? new List<SearchRelatedMenu>())
                rows.Add(new InventorySearchRow { Name = x.ItemName ?? "", Type = "relatedKDeliveryMenu", RedirectUrl = x.ConnectorIdx ?? "" });
            foreach (var x in RelatedXanhMenu ?? new List<SearchRelatedMenu>())
                rows.Add(new InventorySearchRow { Name = x.ItemName ?? "", Type = "relatedXanhMenu", RedirectUrl = x.ConnectorIdx ?? "" });
            return rows;
        }
    }

    /// <summary>
    /// The id is nullable, so an entry without one still deserializes; Flatten turns it into an
    /// empty identifier.
    /// </summary>
    public class SearchRelatedInventory
    {
        [JsonPropertyName("id")]
        public int? Id { get; set; }

        [JsonPropertyName("name")]
        public string Name { get; set; }
    }

    public class SearchRelatedConversion
    {
        [JsonPropertyName("inventoryId")]
        public int? InventoryId { get; set; }

        [JsonPropertyName("inventoryName")]
        public string InventoryName { get; set; }
    }

    public class SearchRelatedCookConversion
    {
        [JsonPropertyName("id")]
        public int? Id { get; set; }

        [JsonPropertyName("inventoryName")]
        public string InventoryName { get; set; }
    }

    public class SearchRelatedDishFormula
    {
        [JsonPropertyName("id")]
        public int? Id { get; set; }

        [JsonPropertyName("dishName")]
        public string DishName { get; set; }
    }

    /// <summary>
    /// Shared by all six menu result lists. ConnectorIdx is a string, unlike the numeric ids of the
    /// other result types.
    /// </summary>
    public class SearchRelatedMenu
    {
        [JsonPropertyName("itemName")]
        public string ItemName { get; set; }

        [JsonPropertyName("connectorIdx")]
        public string ConnectorIdx { get; set; }
    }

    /// <summary>
    /// Refill suggestion for one inventory item. The two quantities are nullable, so absent values
    /// stay null rather than 0.
    /// </summary>
    public class LowInventorySuggestionDto
    {
        [JsonPropertyName("inventory")]
        public RestoInventory Inventory { get; set; }

        [JsonPropertyName("toRefillQuantityTheory")]
        public double? ToRefillQuantityTheory { get; set; }

        [JsonPropertyName("toRefillQuantityActual")]
        public double? ToRefillQuantityActual { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }

        [JsonIgnore]
        public bool IsSelected { get; set; } = true;

        [JsonIgnore]
        public string ActualQuantityInput { get; set; } = "";
    }

    public class LowInventorySuggestionSummary
    {
        [JsonPropertyName("rawIngredients")]
        public List<LowInventorySuggestionDto> RawIngredients { get; set; }

        [JsonPropertyName("conversionItems")]
        public List<LowInventorySuggestionDto> ConversionItems { get; set; }

        [JsonPropertyName("cookConversions")]
        public List<LowInventorySuggestionDto> CookConversions { get; set; }

        [JsonPropertyName("note")]
        public string Note { get; set; }

        [JsonExtensionData]
        public Dictionary<string, object> ExtensionData { get; set; }
    }
}
