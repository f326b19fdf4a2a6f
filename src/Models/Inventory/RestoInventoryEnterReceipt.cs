/*
 * Inventory enter-receipt shapes: receipt items with requested and actual quantities and
 * conversion flags, a date range for querying history, the receipt itself with its status and
 * items, and a page wrapper with total counts.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Inventory;

/// <summary>
/// Request DTO for batch-sync-enter-receipt endpoint.
/// Syncs kitchen demands to warehouse.
/// </summary>
public class RestoInventoryEnterReceiptItem
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("inventoryId")]
    public int InventoryId { get; set; }

    /// <summary>
    /// Quantities are doubles, so fractional amounts are allowed.
    /// </summary>
    [JsonPropertyName("requestingQuantity")]
    public double RequestingQuantity { get; set; }

    [JsonPropertyName("actualQuantity")]
    public double ActualQuantity { get; set; }

    /// <summary>
    /// Three independent flags; nothing here stops more than one of them being true.
    /// </summary>
    [JsonPropertyName("isConversion")]
    public bool IsConversion { get; set; }

    [JsonPropertyName("isCookConversion")]
    public bool IsCookConversion { get; set; }

    [JsonPropertyName("isRawIngredient")]
    public bool IsRawIngredient { get; set; }

    [JsonPropertyName("inventoryName")]
    public string InventoryName { get; set; } = "";

    [JsonPropertyName("unit")]
    public string Unit { get; set; } = "";
}

/// <summary>
/// Criteria for fetching enter receipt history (served-kitchen list).
/// </summary>
public class EnterReceiptCriteria
{
    /// <summary>
    /// Non-nullable, so an unset range is sent as DateTime.MinValue.
    /// </summary>
    [JsonPropertyName("fromDate")]
    public DateTime FromDate { get; set; }

    [JsonPropertyName("toDate")]
    public DateTime ToDate { get; set; }
}

public class RestoInventoryEnterReceipt
{
    /// <summary>
    /// Id is long here, but int in RestoInventoryEnterReceiptItem.
    /// </summary>
    [JsonPropertyName("id")]
    public long Id { get; set; }

    /// <summary>
    /// Status is read and written by enum member name.
    /// </summary>
    [JsonPropertyName("enterReceiptStatus")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public RestoInventoryEnterReceiptStatus EnterReceiptStatus { get; set; }

    [JsonPropertyName("enterDate")]
    public DateTime? EnterDate { get; set; }

    [JsonPropertyName("completeEnterInventory")]
    public bool CompleteEnterInventory { get; set; }

    [JsonPropertyName("note")]
    public string? Note { get; set; }

    /// <summary>
    /// Starts as an empty list, though an explicit JSON null replaces it with null.
    /// </summary>
    [JsonPropertyName("receiptItems")]
    public List<RestoInventoryEnterReceiptItem> ReceiptItems { get; set; } = new();
}

public class EnterReceiptPageResponse
{
    [JsonPropertyName("content")]
    public List<RestoInventoryEnterReceipt> Content { get; set; } = new();

    [JsonPropertyName("totalElements")]
    public int TotalElements { get; set; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; }
}
