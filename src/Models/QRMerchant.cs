/*
 * Payloads for four kinds of QR code (receipt, feedback, table service and loyalty), each holding
 * the QR content plus the order or table details that go with it.
 */
using Ralvelia.Models.Enum.Converter;
using Ralvelia.Models.Enum;

using Ralvelia.Utils.JsonConverters;
using System.Text.Json.Serialization;
using Ralvelia.Utils;
namespace Ralvelia.Models;

public class QRReceiptInfo
{
    public string orderId { get; set; } = string.Empty;
    public string displayOrderId { get; set; } = string.Empty;
    public string qrCode { get; set; } = string.Empty;
    public bool isDynamicQr { get; set; }
    /// <summary>
    /// totalAmount is a string in both receipt and loyalty data, so any number formatting happens
    /// before it is set.
    /// </summary>
    public string totalAmount { get; set; } = string.Empty;
}

public class QRFeedbackInfo
{
    public string qrCode { get; set; } = string.Empty;
}

public class QRTableServiceInfo
{
    public string tableName { get; set; } = string.Empty;
    public string qrCode { get; set; } = string.Empty;
}

public class QRLoyaltyInfo
{
    public string displayOrderId { get; set; } = string.Empty;
    public string totalAmount { get; set; } = string.Empty;
    /// <summary>
    /// customerName is the only nullable member in this file.
    /// </summary>
    public string? customerName { get; set; }
    public string qrCode { get; set; } = string.Empty;
}
