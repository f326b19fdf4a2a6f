/*
 * Request body for creating an inventory entry receipt: an optional note and a list of item lines.
 * Each line names an inventory record by id and gives a requested quantity with its unit and three
 * flags. The type does no validation, so quantities and flags reach the JSON exactly as set.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Inventory;

public class CreateInventoryEnterReceiptRequest
{
    [JsonPropertyName("items")]
    public List<CreateInventoryEnterReceiptItem>? Items { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }
}

public class CreateInventoryEnterReceiptItem
{
    [JsonPropertyName("inventoryId")]
    public int InventoryId { get; set; }

    [JsonPropertyName("inventoryName")]
    public string? InventoryName { get; set; }

    [JsonPropertyName("requestingQuantity")]
    public double RequestingQuantity { get; set; }

    [JsonPropertyName("unit")]
    public string? Unit { get; set; }

    /// <summary>
    /// Non-nullable flags, so an item whose flags are never set is sent with all three as false.
    /// </summary>
    [JsonPropertyName("isConversion")]
    public bool IsConversion { get; set; }

    [JsonPropertyName("isCookConversion")]
    public bool IsCookConversion { get; set; }

    [JsonPropertyName("isRawIngredient")]
    public bool IsRawIngredient { get; set; }
}
