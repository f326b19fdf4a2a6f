/*
 * Pairs a staff id with a merchant order, and the order starts as an empty MerchantOrder rather
 * than null.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models;

public class RenewRestoOrderFromMerchantOrderRequest
{
    public int? merchantStaffId { get; set; }
    public MerchantOrder? merchantOrder { get; set; } = new();
}
