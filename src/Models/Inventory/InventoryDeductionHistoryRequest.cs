/*
 * Filter criteria and paged response shapes for inventory, dish and merchant-order deduction
 * history. Each response wraps a nullable content list with element and page totals.
 * InventoryDeductionHistoryItem reads most numeric and flag fields through custom converters, and
 * it adds three computed disposal strings that are not serialized. Several property names differ
 * from their JSON keys, so the attribute strings, not the property names, must match the server.
 */
using System.Text.Json.Serialization;
using Ralvelia.Utils.JsonConverters;

namespace Ralvelia.Models.Inventory;

public class InventoryDeductionHistoryCriteria
{
    /// <summary>
    /// The criteria flags are non-nullable, so an unset flag is sent as false rather than left out.
    /// </summary>
    [JsonPropertyName("isRawIngredient")]
    public bool IsRawIngredient { get; set; }

    [JsonPropertyName("isCookConversion")]
    public bool IsCookConversion { get; set; }

    [JsonPropertyName("isConversion")]
    public bool IsConversion { get; set; }

    [JsonPropertyName("fromDate")]
    public DateTime? FromDate { get; set; }

    [JsonPropertyName("toDate")]
    public DateTime? ToDate { get; set; }
}

public class InventoryDeductionHistoryResponse
{
    [JsonPropertyName("content")]
    public List<InventoryDeductionHistoryItem>? Content { get; set; }

    [JsonPropertyName("totalElements")]
    public int TotalElements { get; set; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; }
}

public class InventoryDeductionHistoryItem
{
    [JsonPropertyName("inventoryId")]
    public int InventoryId { get; set; }

    [JsonPropertyName("inventoryName")]
    public string? InventoryName { get; set; }

    /// <summary>
    /// The property is named Unit, but its JSON key is "reducedInventoryUnit".
    /// </summary>
    [JsonPropertyName("reducedInventoryUnit")]
    public string? Unit { get; set; }

    /// <summary>
    /// These flags are read through FlexibleBoolConverter, while the same flags in
    /// InventoryDeductionHistoryCriteria use default bool handling.
    /// </summary>
    [JsonPropertyName("isConversion")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsConversion { get; set; }

    [JsonPropertyName("isCookConversion")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsCookConversion { get; set; }

    [JsonPropertyName("isRawIngredient")]
    [JsonConverter(typeof(FlexibleBoolConverter))]
    public bool IsRawIngredient { get; set; }

    /// <summary>
    /// Quantity and price fields are non-nullable doubles read through FlexibleDoubleConverter. A
    /// key missing from the JSON leaves the field at 0.
    /// </summary>
    [JsonPropertyName("beforeReducedInventoryQuantity")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double BeforeQuantity { get; set; }

    [JsonPropertyName("reducedInventoryQuantity")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double DeductedQuantity { get; set; }

    [JsonPropertyName("afterReducedInventoryQuantityTheory")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double AfterQuantityTheory { get; set; }

    [JsonPropertyName("afterReducedInventoryQuantityActual")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double AfterQuantityActual { get; set; }

    /// <summary>
    /// The difference is read as the server sends it. This type does not compute it from the theory
    /// and actual after-quantities.
    /// </summary>
    [JsonPropertyName("diffInventoryQuantityActual")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double DiffQuantityActual { get; set; }

    [JsonPropertyName("reducedInventoryPrice")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double DeductedPrice { get; set; }

    [JsonPropertyName("beforeReducedInventoryPrice")]
    [JsonConverter(typeof(FlexibleDoubleConverter))]
    public double BeforePrice { get; set; }

    /// <summary>
    /// The disposal amounts are nullable and use the nullable converter, so missing disposal data
    /// stays null. The display properties below turn that null into an empty string.
    /// </summary>
    [JsonPropertyName("disposeQuantity")]
    [JsonConverter(typeof(FlexibleNullableDoubleConverter))]
    public double? DisposeQuantity { get; set; }

    [JsonPropertyName("disposePrice")]
    [JsonConverter(typeof(FlexibleNullableDoubleConverter))]
    public double? DisposePrice { get; set; }

    [JsonPropertyName("disposeReasonType")]
    public string? DisposeReasonType { get; set; }

    [JsonPropertyName("disposeReasonTypeLabel")]
    public string? DisposeReasonTypeLabel { get; set; }

    [JsonPropertyName("disposeReason")]
    public string? DisposeReason { get; set; }

    /// <summary>
    /// Delegates formatting to InventoryDisposal.FormatQtyText, passing 2 as the second argument. A
    /// null quantity gives an empty string.
    /// </summary>
    [JsonIgnore]
    public string DisposeQuantityDisplay =>
        DisposeQuantity is { } q ? Utils.InventoryDisposal.FormatQtyText(q, 2) : "";

    /// <summary>
    /// "N0" rounds to a whole number with the current culture's group separators. For example,
    /// 12345.6 shows as 12,346 under an English culture.
    /// </summary>
    [JsonIgnore]
    public string DisposePriceDisplay =>
        DisposePrice is { } p ? p.ToString("N0") : "";

    [JsonIgnore]
    public string DisposeReasonDisplay
    {
        get
        {
            // A non-blank label from the server wins. Otherwise the label is looked up from
            // DisposeReasonType through InventoryDisposal.GetReasonLabel.
            var label = !string.IsNullOrWhiteSpace(DisposeReasonTypeLabel)
                ? DisposeReasonTypeLabel
                : Utils.InventoryDisposal.GetReasonLabel(DisposeReasonType);
            // Blank parts are dropped before joining. Label "A" with reason "B" gives "A: B", a
            // lone label or reason appears without the colon, and two blanks give an empty string.
            return string.Join(": ", new[] { label, DisposeReason }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    /// <summary>
    /// Read from the "createdDate" key, despite the property name.
    /// </summary>
    [JsonPropertyName("createdDate")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("fromLastTrackingDateTime")]
    public DateTime? FromLastTrackingDateTime { get; set; }

    [JsonPropertyName("toLastTrackingDateTime")]
    public DateTime? ToLastTrackingDateTime { get; set; }
}

public class DishDeductionHistoryResponse
{
    [JsonPropertyName("content")]
    public List<DishDeductionHistoryItem>? Content { get; set; }

    [JsonPropertyName("totalElements")]
    public int TotalElements { get; set; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; }
}

public class DishDeductionHistoryItem
{
    [JsonPropertyName("dishName")]
    public string? DishName { get; set; }

    /// <summary>
    /// SellCount is a double, so fractional counts deserialize as they are.
    /// </summary>
    [JsonPropertyName("sellCount")]
    public double SellCount { get; set; }

    [JsonPropertyName("createdDate")]
    public DateTime? CreatedAt { get; set; }

    [JsonPropertyName("fromLastTrackingDateTime")]
    public DateTime? FromLastTrackingDateTime { get; set; }

    [JsonPropertyName("toLastTrackingDateTime")]
    public DateTime? ToLastTrackingDateTime { get; set; }
}

public class InventoryMerchantOrderDeductionHistoryResponse
{
    [JsonPropertyName("content")]
    public List<InventoryMerchantOrderDeductionHistoryItem>? Content { get; set; }

    /// <summary>
    /// These totals go through TolerantIntConverter, unlike the plain int totals in the other two
    /// history responses.
    /// </summary>
    [JsonPropertyName("totalElements")]
    [JsonConverter(typeof(TolerantIntConverter))]
    public int TotalElements { get; set; }

    [JsonPropertyName("totalPages")]
    [JsonConverter(typeof(TolerantIntConverter))]
    public int TotalPages { get; set; }
}
