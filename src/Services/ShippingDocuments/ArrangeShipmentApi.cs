/*
 * Confirms marketplace orders for shipment through two authenticated JSON POST calls to the
 * configured server, each carrying a single order. A caller first fetches the shipment options for
 * an order, then sends the arrange request with a chosen handover method. Both calls share one
 * HttpClient and one posting helper that reports HTTP and network problems as error codes instead
 * of throwing. The helper's result for the order is matched back by Key, and a missing or
 * unreadable result becomes a FAILED row. Small predicates decide whether an order is eligible,
 * still within its first hour, or confirmed, and error codes are turned into seller-facing text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.ShippingDocuments;
using Ralvelia.Utils;

namespace Ralvelia.Services.ShippingDocuments
{
    public static class ArrangeShipmentApi
    {
        // One HttpClient for the process. Do NOT write a "using" here; reusing one client avoids
        // exhausting sockets.
        private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(120);
        /// <summary>
        /// Shared by all calls; hitting the 120-second timeout throws inside SendAsync, which
        /// PostAsync reports as NETWORK_ERROR.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { Timeout = RequestTimeout };

        /// <summary>
        /// Used only when reading responses, so JSON field names match regardless of case; request
        /// bodies are serialized with default options and keep the C# property names.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true
        };

        private const int FreeCancelWindowMinutes = 60;

        /// <summary>
        /// TrimEnd keeps a base URL configured with or without a trailing slash from producing a
        /// double slash in the path.
        /// </summary>
        private static string ShipmentOptionsUrl()
            => AppConfig.ServerC2BaseUrl.TrimEnd('/') + "/admin_merchant_partner/v1/shipment_options/" + Helper.getEncryptedPlaintext();

        private static string ArrangeShipmentUrl()
            => AppConfig.ServerC2BaseUrl.TrimEnd('/') + "/admin_merchant_partner/v1/arrange_shipment/" + Helper.getEncryptedPlaintext();

        /// <summary>True when backend computed that this order can be confirmed.</summary>
        public static bool IsArrangeable(MerchantOrder order)
        {
            // Every check must pass; a null order gives false before any member is read.
            return order != null
                && order.canArrangeShipment == true
                && Helper.IsMarketplaceOrder(order.orderSource)
                && !string.IsNullOrEmpty(order.connectorIdx)
                && !string.IsNullOrEmpty(order.orderId)
                && !Helper.IsCancelOrder(order.orderStatus);
        }

        /// <summary>True while less than 60 minutes have passed since the order was placed.
        /// A UTC order time is converted to local time before comparing with the local clock.</summary>
        public static bool IsUnderOneHour(MerchantOrder order)
        {
            if (!order.orderTime.HasValue) return false;
            var t = order.orderTime.Value;
            // A time of Unspecified or Local kind is taken as already local.
            var localTime = t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t;
            // Example: an order placed at 10:00 local gives 59 minutes at 10:59, under 60, so
            // true; at 11:00 the difference is exactly 60 and the result is false.
            return (DateTime.Now - localTime).TotalMinutes < FreeCancelWindowMinutes;
        }

        /// <summary>True when the order was confirmed now or had already been confirmed.</summary>
        public static bool IsConfirmed(ArrangeShipmentResult result)
        {
            // A null result gives a null outcome, which matches neither string, so the answer is
            // false.
            var outcome = result?.Outcome;
            return outcome == "ARRANGED" || outcome == "ALREADY_ARRANGED";
        }

        /// <summary>The step-1 call: the operations the platform accepts for this one order.</summary>
        public static async Task<ShipmentOptionsFetchResult> FetchShipmentOptionsAsync(
            ShippingDocumentOrderRef r, string token)
        {
            var body = new ShipmentOptionsRequest { Orders = new List<ShippingDocumentOrderRef> { r } };
            // error is null exactly when the server answered with a success status; response can
            // still be null if the body was empty or not valid JSON.
            var (response, error, message) = await PostAsync<ShipmentOptionsResponse>(ShipmentOptionsUrl(), body, token)
                .ConfigureAwait(false);
            if (error != null) return new ShipmentOptionsFetchResult(null, Failed(r, error, message));

            // Matching by Key ignores any other entries the server may return.
            var options = response?.Options?.FirstOrDefault(o => o.Key == r.Key);
            if (options != null) return new ShipmentOptionsFetchResult(options, null);

            // No options, but the order may already have been arranged.
            var settled = response?.Failures?.FirstOrDefault(f => f.Key == r.Key);
            // An already arranged order is handed back as its own result rather than as a failure,
            // so IsConfirmed treats it as done.
            if (settled?.Outcome == "ALREADY_ARRANGED")
                return new ShipmentOptionsFetchResult(null, settled);

            // Also covers a missing or unparsed body: with no failure entry, the code becomes
            // MARKETPLACE_ERROR with no message.
            return new ShipmentOptionsFetchResult(null,
                Failed(r, !string.IsNullOrEmpty(settled?.Error) ? settled.Error : "MARKETPLACE_ERROR", settled?.Message));
        }

        /// <summary>One wire call carrying exactly one order. A missing result for the order
        /// is reported as a failed row.</summary>
        public static async Task<ArrangeShipmentResult> ArrangeAsync(
            ArrangeShipmentOrder order, string handoverMethod, string token)
        {
            var body = new ArrangeShipmentRequest
            {
                HandoverMethod = handoverMethod,
                Orders = new List<ArrangeShipmentOrder> { order }
            };
            var (response, error, message) = await PostAsync<ArrangeShipmentResponse>(ArrangeShipmentUrl(), body, token)
                .ConfigureAwait(false);
            // The failure row is built from the order's own identity fields, so the caller can
            // still match it.
            if (error != null) return Failed(order, error, message);

            var result = response?.Results?.FirstOrDefault(x => x.Key == order.Key);
            // A success response that lacks a result for this order's Key, or whose body could not
            // be parsed, is reported as MARKETPLACE_ERROR.
            return result ?? Failed(order, "MARKETPLACE_ERROR", null);
        }

        /// <summary>
        /// Returns a tuple instead of throwing: Error is null only on a success status, and Body
        /// then holds the parsed response or null.
        /// </summary>
        private static async Task<(T Body, string Error, string Message)> PostAsync<T>(string url, object body, string token)
            where T : class
        {
            try
            {
                using var request = new HttpRequestMessage(HttpMethod.Post, url);
                request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
                // The caller's token is sent as a Bearer credential on every request.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

                using var response = await Http.SendAsync(request).ConfigureAwait(false);
                var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                if (!response.IsSuccessStatusCode)
                {
                    // On a non-success status, the server's own error code is used when its body
                    // parses and carries one, and NETWORK_ERROR otherwise. For example, a 500 with
                    // an HTML page becomes NETWORK_ERROR with no message.
                    var err = TryParse<ShippingDocumentRequestError>(raw);
                    return (null, !string.IsNullOrEmpty(err?.Error) ? err.Error : "NETWORK_ERROR", err?.Message);
                }
                return (TryParse<T>(raw), null, null);
            }
            catch (Exception)
            {
                // Timeouts, connection failures and any other exception during the request all end
                // here with no message.
                return (null, "NETWORK_ERROR", null);
            }
        }

        /// <summary>Human-facing text for a result's error code, with the detail appended
        /// when it adds something.</summary>
        public static string GetErrorMessage(string error, string detail)
        {
            // The lookup is case-sensitive, and a null or unknown code falls back to the generic
            // text. Example: ("MARKETPLACE_ERROR", "x") gives the mapped text plus " (x)", while
            // ("ORDER_NOT_FOUND", "x") gives the mapped text alone.
            var text = error != null && ErrorMessages.TryGetValue(error, out var mapped)
                ? mapped
                : "Không xác nhận được đơn.";
            // Some messages already say what happened; repeating the code tells the seller nothing.
            if (string.IsNullOrWhiteSpace(detail) || (error != null && SelfExplanatoryErrors.Contains(error)))
                return text;
            return text + " (" + detail + ")";
        }

        /// <summary>
        /// Keys are the codes the server may return, plus MARKETPLACE_ERROR and NETWORK_ERROR,
        /// which this class also sets itself.
        /// </summary>
        private static readonly Dictionary<string, string> ErrorMessages = new Dictionary<string, string>
        {
            ["INVALID_REQUEST"] = "Yêu cầu không hợp lệ.",
            ["TOO_MANY_ORDERS"] = "Mỗi lần xác nhận tối đa 50 đơn.",
            ["MARKETPLACE_NOT_SUPPORTED"] = "Sàn này chưa hỗ trợ xác nhận đơn.",
            ["INVALID_HANDOVER_METHOD"] = "Hình thức giao hàng không hợp lệ.",
            ["SUBSCRIPTION_REQUIRED"] = "Tài khoản chưa đăng ký kết nối sàn này.",
            ["CONNECTOR_NOT_FOUND"] = "Không tìm thấy kết nối shop, hoặc kết nối đã hết hạn. Kết nối lại shop rồi thử lại.",
            ["ORDER_NOT_FOUND"] = "Không tìm thấy đơn trên sàn.",
            ["ORDER_NOT_READY"] = "Đơn chưa thanh toán hoặc đang bị sàn tạm giữ. Chờ đến khi đơn sẵn sàng rồi xác nhận lại.",
            ["ORDER_CANCELLED"] = "Đơn đã huỷ hoặc đang chờ huỷ.",
            ["ORDER_STATUS_NOT_ARRANGEABLE"] = "Trạng thái hiện tại của đơn không xác nhận được.",
            ["SELF_SHIPMENT_NOT_SUPPORTED"] = "Đơn do shop tự vận chuyển, cần nhập mã vận đơn trên kênh người bán.",
            ["INFO_REQUIRED"] = "Sàn cần thêm thông tin người gửi hoặc mã vận đơn. Hãy xác nhận đơn này trên kênh người bán.",
            ["HANDOVER_METHOD_NOT_AVAILABLE"] = "Hình thức giao hàng đã chọn không dùng được cho đơn này. Chọn hình thức khác rồi thử lại.",
            ["INVALID_PICKUP_CHOICE"] = "Địa chỉ, khung giờ lấy hàng hoặc bưu cục đã chọn không còn hợp lệ. Mở lại để chọn lại.",
            ["ORDER_NEEDS_SPLIT"] = "Đơn có điện thoại hoặc máy tính bảng cần tách kiện trên kênh người bán trước khi xác nhận.",
            ["ADDRESS_OR_PARCEL_PROBLEM"] = "Sàn báo lỗi địa chỉ, cân nặng hoặc kích thước kiện hàng. Kiểm tra lại trên kênh người bán.",
            ["NO_SHIPPING_SERVICE"] = "Không có đơn vị vận chuyển phục vụ đơn này.",
            ["MISSING_FULFILLMENT_PERMISSION"] = "Shop chưa cấp quyền giao hàng cho JALNORO. Kết nối lại shop để cấp quyền rồi thử lại.",
            ["MARKETPLACE_ERROR"] = "Sàn báo lỗi khi xác nhận đơn.",
            ["NETWORK_ERROR"] = "Không kết nối được máy chủ hoặc quá thời gian chờ."
        };

        // These messages already say what happened, so appending the code tells the seller nothing.
        private static readonly HashSet<string> SelfExplanatoryErrors = new HashSet<string>
        {
            "TOO_MANY_ORDERS",
            "SUBSCRIPTION_REQUIRED",
            "CONNECTOR_NOT_FOUND",
            "ORDER_NOT_FOUND",
            "ORDER_NOT_READY",
            "ORDER_CANCELLED",
            "ORDER_STATUS_NOT_ARRANGEABLE",
            "SELF_SHIPMENT_NOT_SUPPORTED",
            "MISSING_FULFILLMENT_PERMISSION"
        };

        /// <summary>
        /// Builds a FAILED row carrying the order's source, connector and id, so callers can match
        /// it to the order exactly like a server-sent result.
        /// </summary>
        private static ArrangeShipmentResult Failed(ShippingDocumentOrderRef r, string error, string message) => new ArrangeShipmentResult
        {
            Source = r.Source,
            ConnectorIdx = r.ConnectorIdx,
            OrderId = r.OrderId,
            Outcome = "FAILED",
            Error = error,
            Message = message
        };

        private static T TryParse<T>(string raw) where T : class
        {
            // Blank text and invalid JSON both give null, so callers treat an unreadable body the
            // same as a missing one.
            try { return !string.IsNullOrWhiteSpace(raw) ? JsonSerializer.Deserialize<T>(raw, JsonOptions) : null; }
            catch { return null; }
        }

        private static string Truncate(string text) => text.Length > 500 ? text.Substring(0, 500) + "…" : text;
    }
}
