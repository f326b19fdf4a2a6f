/*
 * Decides whether an MQTT message should trigger reloading the order list. The topic must split
 * into the prefix "/restaurant/" and a non-empty last segment. The payload's root must have a
 * string "target" that, read as a query string, has action "order" or an action starting with
 * "shipper". It must also carry either a non-empty code argument in target or a truthy order_code
 * in the payload. Invalid JSON yields false.
 */
using System;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;

namespace Ralvelia.Utils;

/// <summary>
/// Xác định message MQTT nào cần tải lại danh sách đơn Shopee.
/// </summary>
internal static class SpfMqttOrderNotification
{
    /// <summary>
    /// Group 1 is greedy up to the last slash, and group 2 takes the rest. So "/restaurant/123"
    /// gives "/restaurant/" and "123", while "/restaurant/a/b" gives "/restaurant/a/", which fails
    /// the check below.
    /// </summary>
    private static readonly Regex RestaurantTopicRegex = new(@"(/.*\/)(.+)", RegexOptions.Compiled);

    /// <summary>
    /// Chỉ nhận message từ topic dạng <c>/restaurant/*</c>; message đơn hàng phải có <c>code</c> trong target
    /// hoặc <c>order_code</c> trong payload.
    /// </summary>
    public static bool ShouldReloadOrders(string topic, string messagePayload)
    {
        if (string.IsNullOrEmpty(messagePayload))
        {
            return false;
        }

        var topicMatch = RestaurantTopicRegex.Match(topic ?? string.Empty);
        if (!topicMatch.Success || topicMatch.Groups.Count < 3)
        {
            return false;
        }

        if (topicMatch.Groups[1].Value != "/restaurant/")
        {
            return false;
        }

        JsonDocument doc;
        try
        {
            // Only JsonException is caught here.
            doc = JsonDocument.Parse(messagePayload);
        }
        catch (JsonException)
        {
            return false;
        }

        // Disposing the document returns its pooled buffers.
        using (doc)
        {
            var root = doc.RootElement;
            if (!root.TryGetProperty("target", out var targetProp) || targetProp.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            var target = targetProp.GetString();
            if (string.IsNullOrEmpty(target))
            {
                return false;
            }

            // For example, "action=shipper_done&code=7" gives action "shipper_done" and code "7",
            // which returns true. Both checks are case-sensitive, so "Order" does not count.
            var queryArgs = HttpUtility.ParseQueryString(target);
            var action = queryArgs["action"];
            var isOrderMsg =
                string.Equals(action, "order", StringComparison.Ordinal)
                || (!string.IsNullOrEmpty(action) && action.StartsWith("shipper", StringComparison.Ordinal));

            var targetHasCode = !string.IsNullOrEmpty(queryArgs["code"]);

            var hasOrderCodeInPayload = root.TryGetProperty("order_code", out var orderCodeEl)
                && HasTruthyJsonOrderAlternative(orderCodeEl);

            return isOrderMsg && (targetHasCode || hasOrderCodeInPayload);
        }
    }

    /// <summary>
    /// Null, an empty string, numeric zero and false count as falsy. A non-zero number, true, a
    /// non-empty string such as "0", or any object or array, even an empty one, counts as truthy.
    /// </summary>
    private static bool HasTruthyJsonOrderAlternative(JsonElement el)
    {
        if (el.ValueKind == JsonValueKind.Undefined || el.ValueKind == JsonValueKind.Null)
        {
            return false;
        }

        if (el.ValueKind == JsonValueKind.String)
        {
            return !string.IsNullOrEmpty(el.GetString());
        }

        if (el.ValueKind == JsonValueKind.Number && el.TryGetDouble(out var d))
        {
            return d != 0;
        }

        if (el.ValueKind == JsonValueKind.True)
        {
            return true;
        }

        if (el.ValueKind == JsonValueKind.False)
        {
            return false;
        }

        // Any kind not handled above falls through to this check, which accepts only objects and
        // arrays.
        return el.ValueKind is JsonValueKind.Object or JsonValueKind.Array;
    }
}
