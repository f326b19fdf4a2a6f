/*
 * Shapes for listing orders with outstanding debt, recording a payment against them and reading an
 * order's payment history. Property names are lower camel case, so they match JSON keys without
 * JsonPropertyName attributes. The list and tracking responses carry amount totals and an optional
 * dictionary of MerchantOrder objects keyed by string.
 */
using System.Text.Json.Serialization;
using Ralvelia.Utils.JsonConverters;

namespace Ralvelia.Models.Debt;

public class DebtListItem
{
    /// <summary>
    /// Non-nullable but not initialised, so it stays null if the key is absent.
    /// </summary>
    public string displayOrderId { get; set; }
    public long restoOrderId { get; set; }
    public string customerName { get; set; }
    public string? customerPhone { get; set; }
    public double orderTotalAmount { get; set; }
    public double totalPaidAmount { get; set; }
    public double remainingDebtAmount { get; set; }
    public DateTime? completionDate { get; set; }

    // Convenience properties to match usages where we might have MerchantOrder navigation
    public string orderId { get; set; } = "";
}

public class DebtListResponse
{
    public List<DebtListItem> items { get; set; } = new();
    /// <summary>
    /// Nullable with no initialiser, so it stays null when the JSON omits it.
    /// </summary>
    public Dictionary<string, MerchantOrder>? merchantOrders { get; set; }
    public double orderTotalAmount { get; set; }
    public double totalPaidAmount { get; set; }
    public double remainingDebtAmount { get; set; }
    public int totalRecords { get; set; }
    public int page { get; set; }
    public int limit { get; set; }
}

public class DebtPaymentRequest
{
    /// <summary>
    /// A single request names one or more order ids alongside one amount.
    /// </summary>
    public List<string> orderIds { get; set; } = new();
    public double amount { get; set; }
    public string? note { get; set; }

    /// <summary>
    /// Uses RestoPaymentTypeIntConverter instead of the default enum handling; paymentMethod below
    /// has no converter attribute.
    /// </summary>
    [JsonConverter(typeof(RestoPaymentTypeIntConverter))]
    public Models.Enum.RestoPaymentType paymentType { get; set; }

    public Enum.RestoPaymentMethod? paymentMethod { get; set; }
}

public class DebtPaymentResponse
{
    public double totalAppliedAmount { get; set; }
    public double unappliedAmount { get; set; }
    public double orderTotalAmount { get; set; }
}

public class DebtTrackingEntry
{
    public long id { get; set; }
    public long restoOrderId { get; set; }
    public double amount { get; set; }
    public string? note { get; set; }
    public DateTime? createdDate { get; set; }
    public DateTime? updatedDate { get; set; }

    /// <summary>
    /// Defaults to an empty string when the JSON omits it.
    /// </summary>
    public string orderId { get; set; } = "";
}

public class DebtTrackingResponse
{
    public double orderTotalAmount { get; set; }
    public double totalPaidAmount { get; set; }
    public double remainingDebtAmount { get; set; }
    public List<DebtTrackingEntry> payments { get; set; } = new();
    public Dictionary<string, MerchantOrder>? merchantOrders { get; set; }
}
