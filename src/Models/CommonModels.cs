/*
 * Defines serializable data classes for orders, invoices, delivery quotes, settings and merchant
 * connections, mostly as plain settable properties. Reference-typed members are usually
 * initialized to empty strings or new objects, so a field missing from the JSON leaves a usable
 * default, while an explicit JSON null still overwrites it. The only behaviour lives in
 * HttpLogEntry and GeneralSetting. HttpLogEntry turns one recorded HTTP call into a one-line list
 * label, a multi-section detail report and a replayable curl command. GeneralSetting raises change
 * notifications for key_value so bound views refresh.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models
{
    /// <summary>
    /// Carries device identity fields; subclasses inherit them, so serializing a subclass puts
    /// these three fields beside its own in one flat object.
    /// </summary>
    public class DeviceInfoDto
    {
        public string deviceInfo { get; set; } = string.Empty;
        public string deviceId { get; set; } = string.Empty;
        /// <summary>
        /// Nullable so an unset flag stays null and can be told apart from an explicit false.
        /// </summary>
        public bool? forcingSfLoad { get; set; }
    }

    public class KitchenAcceptedOrdersRequest : DeviceInfoDto
    {
        public bool showReadyOrder { get; set; }
        /// <summary>
        /// Has no initializer, unlike the inherited strings, so it stays null when not set.
        /// </summary>
        public string? sortType { get; set; }
    }

    /// <summary>
    /// Most string members default to an empty string even when declared nullable, so they read as
    /// empty when the JSON omits them and become null only when the JSON sends null explicitly.
    /// </summary>
    public class ElectronicInvoice
    {
        public string electronicInvoiceProvider { get; set; } = string.Empty;
        public string invoiceRef { get; set; } = string.Empty;
        public string invoiceCode { get; set; } = string.Empty;
        public string viewerUrl { get; set; } = string.Empty;
        public string invSign { get; set; } = string.Empty;
        public string? invDate { get; set; } = string.Empty;
        public string? invoiceName { get; set; } = string.Empty;
        public string? privateCode { get; set; } = string.Empty;
        public string? govTranfer { get; set; } = string.Empty;
        public string? govTranferErr { get; set; } = string.Empty;
        public string govTranID { get; set; } = string.Empty;
        public string? govTranText { get; set; } = string.Empty;
        public string? govCode { get; set; } = string.Empty;
        public string? oid { get; set; } = string.Empty;
        public string? itemTotal { get; set; } = string.Empty;
        public string? itemError { get; set; } = string.Empty;
        public string? autoSign { get; set; } = string.Empty;
        public string? orderId { get; set; } = string.Empty;
        public string? merchantOrderSource { get; set; } = string.Empty;
        /// <summary>
        /// Non-nullable DateTime values fall back to DateTime.MinValue when absent, so check for
        /// that value rather than null.
        /// </summary>
        public DateTime returnDate { get; set; }
        public DateTime invoiceDate { get; set; }
        /// <summary>
        /// The null-forgiving default creates no RestoOrder; this stays null until one is assigned
        /// or deserialized.
        /// </summary>
        public RestoOrder restoOrder { get; set; } = null!;
        /// <summary>
        /// These trailing invoice fields have no initializer and stay null when absent, unlike the
        /// string members above.
        /// </summary>
        public string? companyName { get; set; }
        public string? taxNumber { get; set; }
        public string? customerCccd { get; set; }
        public string? invoiceAddress { get; set; }
        public string? invoiceEmail { get; set; }
    }

    public class FoodAppExternalOrderKitchenAcceptRequest
    {
        public bool accepted { get; set; }
        /// <summary>
        /// Created eagerly so callers can fill in the order without a null check; the same holds
        /// for the ready and dish-ready requests below.
        /// </summary>
        public MerchantOrder merchantOrder { get; set; } = new();
    }

    public class FoodAppExternalOrderReadyRequest
    {
        public bool ready { get; set; }
        public MerchantOrder merchantOrder { get; set; } = new();
    }

    public class FoodAppOrderDishReadyRequest
    {
        public MerchantOrder merchantOrder { get; set; } = new();
        /// <summary>
        /// Starts empty; each entry flags one itemId as ready for use or not.
        /// </summary>
        public List<FoodAppOrderDishReadyRequestItem> readyRequestItems { get; set; } = new();
    }

    public class FoodAppOrderDishReadyRequestItem
    {
        public string itemId { get; set; } = string.Empty;
        public bool readyForUse { get; set; }
        /// <summary>
        /// Separates modifier entries from dish entries that share the same list.
        /// </summary>
        public bool isModifier { get; set; }
    }

    /// <summary>
    /// Init-only pair of the optional configuration payload and the HTTP status code, fixed once
    /// created; Data is nullable, so check it before use.
    /// </summary>
    public sealed class GeneralConfigurationFetchResult
    {
        public AllGeneralConfigurationDto? Data { get; init; }
        public int HttpStatusCode { get; init; }
    }

    /// <summary>
    /// Only key_value goes through SetProperty, so changes to it notify bindings while the other
    /// properties change silently.
    /// </summary>
    public class GeneralSetting : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
    {
        public int? id { get; set; }
        public string key_label { get; set; } = string.Empty;
        public string key_text { get; set; } = string.Empty;

        /// <summary>
        /// Null-forgiving placeholder; key_value reads null until assigned or deserialized.
        /// </summary>
        private string _key_value = null!;

        [JsonPropertyName("key_value")]
        public string key_value
        {
            get => _key_value;
            // SetProperty stores the value and raises PropertyChanged only when it differs from
            // the current one.
            set => SetProperty(ref _key_value, value);
        }
        public string source { get; set; } = string.Empty;
    }

    public class GrabAdjustOptDto
    {
        public string orderId { get; set; } = string.Empty;
        public string connectorIdx { get; set; } = string.Empty;
        /// <summary>
        /// Whole seconds held as an int.
        /// </summary>
        public int adjustmentOPTInSec { get; set; }
    }

    public class GrabExpressCashOnDelivery
    {
        /// <summary>
        /// decimal keeps the amount exact rather than approximated in binary floating point; the
        /// quote and request amounts use decimal as well.
        /// </summary>
        public decimal amount { get; set; }
    }

    public class GrabExpressCoordinate
    {
        public double latitude { get; set; }
        public double longitude { get; set; }
    }

    public class GrabExpressDimensions
    {
        /// <summary>
        /// All four measurements are nullable so any of them can be left unspecified.
        /// </summary>
        public double? height { get; set; }
        public double? width { get; set; }
        public double? depth { get; set; }
        public double? weight { get; set; }
    }

    public class GrabExpressLocation
    {
        public string address { get; set; } = string.Empty;
        public string keywords { get; set; } = string.Empty;
        public string cityCode { get; set; } = string.Empty;
        /// <summary>
        /// Created eagerly, so an unfilled location has coordinates of 0, 0 rather than null.
        /// </summary>
        public GrabExpressCoordinate coordinates { get; set; } = new();
    }

    public class GrabExpressQuote
    {
        public string serviceName { get; set; } = string.Empty;
        public string serviceType { get; set; } = string.Empty;
        public decimal amount { get; set; }
        public string estimatedPickup { get; set; } = string.Empty;
        public string estimatedDropOff { get; set; } = string.Empty;
        public string estimatedCompleted { get; set; } = string.Empty;
        public double distance { get; set; }
        /// <summary>
        /// Stays null when the response carries no discount information.
        /// </summary>
        public GrabExpressQuoteDiscountInfo? discountInfo { get; set; }
    }

    public class GrabExpressQuoteDiscountInfo
    {
        public bool success { get; set; }
        public decimal amount { get; set; }
        public string errorMsg { get; set; } = string.Empty;
    }

    public class GrabExpressQuoteRequest
    {
        public bool isCashOnDelivery { get; set; }
        public string merchantOrderID { get; set; } = string.Empty;
        public string promoCode { get; set; } = string.Empty;
        public decimal selectedShippingQuoteAmount { get; set; }
        public GrabExpressCashOnDelivery cashOnDelivery { get; set; } = new();
        public List<GrabExpressPackage> packages { get; set; } = new();
        public GrabExpressLocation origin { get; set; } = new();
        public GrabExpressLocation destination { get; set; } = new();
        public GrabExpressContact sender { get; set; } = new();
        public GrabExpressContact recipient { get; set; } = new();
    }

    public class GrabExpressQuoteResponse
    {
        public List<GrabExpressQuote> quotes { get; set; } = new();
        public List<GrabExpressPackage> packages { get; set; } = new();
        public GrabExpressLocation origin { get; set; } = new();
        public GrabExpressLocation destination { get; set; } = new();
        public bool isSandbox { get; set; }
        /// <summary>
        /// Nullable here, unlike the request's plain bool, so an absent value stays null.
        /// </summary>
        public bool? isCashOnDelivery { get; set; }
    }

    /// <summary>
    /// Records one HTTP exchange and renders it three ways: a list label, a detail report and a
    /// curl command.
    /// </summary>
    public class HttpLogEntry
    {
        public DateTime Timestamp { get; set; }
        public string Method { get; set; } = "";
        public string Url { get; set; } = "";
        public string RequestBody { get; set; } = "";
        public Dictionary<string, string>? RequestHeaders { get; set; }
        public string ResponseBody { get; set; } = "";
        /// <summary>
        /// Null means no status was received; both text views then show Error instead of a code.
        /// </summary>
        public int? StatusCode { get; set; }
        public bool IsSuccess { get; set; }
        public TimeSpan Duration { get; set; }
        public string ErrorMessage { get; set; } = "";

        /// <summary>
        /// Display text for ListBox item
        /// </summary>
        public string DisplayText
        {
            get
            {
                // For StatusCode 200, a 14:05:09.123 timestamp and a 152.6 ms duration this yields
                // "14:05:09.123 [200] GET <url> (153ms)", with F0 rounding the milliseconds to a
                // whole number.
                var statusText = StatusCode.HasValue ? $"[{StatusCode}]" : "[Error]";
                var timeText = Timestamp.ToString("HH:mm:ss.fff");
                var durationText = $"{Duration.TotalMilliseconds:F0}ms";
                return $"{timeText} {statusText} {Method} {Url} ({durationText})";
            }
        }

        /// <summary>
        /// Full detail text to copy
        /// </summary>
        public string DetailText
        {
            get
            {
                var sb = new System.Text.StringBuilder();
                sb.AppendLine($"═══════════════════════════════════════════");
                // The report shows the full date and a two-decimal duration, while the list label
                // keeps only time of day and whole milliseconds.
                sb.AppendLine($"Time: {Timestamp:yyyy-MM-dd HH:mm:ss.fff}");
                sb.AppendLine($"Method: {Method}");
                sb.AppendLine($"URL: {Url}");
                sb.AppendLine($"Status: {(StatusCode.HasValue ? StatusCode.ToString() : "Error")}");
                sb.AppendLine($"Duration: {Duration.TotalMilliseconds:F2}ms");

                // Each optional section is written only when it has content, so a call with no
                // headers or bodies shows just the summary lines and the error.
                if (RequestHeaders != null && RequestHeaders.Count > 0)
                {
                    sb.AppendLine($"\n📋 REQUEST HEADERS:");
                    foreach (var header in RequestHeaders)
                    {
                        sb.AppendLine($"  {header.Key}: {header.Value}");
                    }
                }

                if (!string.IsNullOrEmpty(RequestBody))
                {
                    sb.AppendLine($"\n📤 REQUEST BODY:");
                    // Bodies go through FormatJson, so valid JSON appears indented and anything
                    // else appears verbatim.
                    sb.AppendLine(FormatJson(RequestBody));
                }

                if (!string.IsNullOrEmpty(ResponseBody))
                {
                    sb.AppendLine($"\n📥 RESPONSE BODY:");
                    sb.AppendLine(FormatJson(ResponseBody));
                }

                if (!string.IsNullOrEmpty(ErrorMessage))
                {
                    sb.AppendLine($"\n❌ ERROR:");
                    sb.AppendLine(ErrorMessage);
                }

                sb.AppendLine($"═══════════════════════════════════════════\n");
                return sb.ToString();
            }
        }

        /// <summary>
        /// Re-serializes parsed JSON with indentation; whitespace-only input is returned unchanged,
        /// and any parse failure is caught and the original text returned.
        /// </summary>
        private string FormatJson(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return json;
            try
            {
                var doc = System.Text.Json.JsonDocument.Parse(json);
                return System.Text.Json.JsonSerializer.Serialize(doc, new System.Text.Json.JsonSerializerOptions
                {
                    WriteIndented = true
                });
            }
            catch
            {
                return json;
            }
        }

        /// <summary>
        /// Generate a curl command that reproduces this request
        /// </summary>
        public string GenerateCurlCommand()
        {
            // Builds a multi-line shell command in which each option after the URL is joined by a
            // backslash-newline continuation.
            var sb = new System.Text.StringBuilder();
            sb.Append($"curl '{Url}'");

            // Collect all headers
            string? authHeader = null;
            string? contentType = null;
            var otherHeaders = new List<KeyValuePair<string, string>>();

            // Add request headers with proper formatting
            if (RequestHeaders != null && RequestHeaders.Count > 0)
            {
                // Headers are sorted into three buckets with case-insensitive name matching, so
                // they are emitted in a fixed order whatever order the dictionary holds them in.
                foreach (var header in RequestHeaders)
                {
                    // Skip Host header and Content-Length (auto-handled by curl)
                    if (header.Key.Equals("Host", StringComparison.OrdinalIgnoreCase) ||
                        header.Key.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
                        continue;

                    if (header.Key.Equals("Authorization", StringComparison.OrdinalIgnoreCase))
                    {
                        authHeader = header.Value;
                    }
                    else if (header.Key.Equals("Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        contentType = header.Value;
                    }
                    else
                    {
                        otherHeaders.Add(header);
                    }
                }
            }

            // Priority order: Authorization -> Other headers -> Content-Type -> Body
            // Authorization first for quick visibility
            if (!string.IsNullOrEmpty(authHeader))
            {
                // Closes the single-quoted string, adds an escaped quote and reopens it, so a
                // value of it's becomes 'it'\''s' in the shell.
                var escapedValue = authHeader.Replace("'", "'\\''");
                sb.Append($" \\\n  -H 'Authorization: {escapedValue}'");
            }

            // Other headers
            foreach (var header in otherHeaders)
            {
                var escapedValue = header.Value.Replace("'", "'\\''");
                sb.Append($" \\\n  -H '{header.Key}: {escapedValue}'");
            }

            // Content-Type before body for better readability
            if (!string.IsNullOrEmpty(contentType))
            {
                sb.Append($" \\\n  -H 'Content-Type: {contentType}'");
            }
            else if (!string.IsNullOrEmpty(RequestBody))
            {
                // When a body exists but no Content-Type header was recorded, JSON is assumed.
                sb.Append($" \\\n  -H 'Content-Type: application/json'");
            }

            // Request body with --data-raw for better format handling
            if (!string.IsNullOrEmpty(RequestBody))
            {
                // Minify the JSON for cleaner curl command
                var minifiedBody = RequestBody;
                try
                {
                    // Parsing and re-serializing collapses the body onto one line and keeps
                    // non-ASCII characters literal; invalid JSON leaves the original text in place
                    // through the empty catch.
                    var doc = System.Text.Json.JsonDocument.Parse(RequestBody);
                    minifiedBody = System.Text.Json.JsonSerializer.Serialize(doc, new System.Text.Json.JsonSerializerOptions
                    {
                        WriteIndented = false,  // Single line for easy copy-paste
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping  // Don't escape unicode
                    });
                }
                catch { /* Keep original if not valid JSON */ }

                // Closes the quote, emits a double-quoted single quote and reopens, so a body of
                // a'b becomes 'a'"'"'b'.
                var escapedBody = minifiedBody.Replace("'", "'\"'\"'");
                sb.Append($" \\\n  --data-raw '{escapedBody}'");
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Flat per-platform connection flags, each false when absent.
    /// </summary>
    public class MerchantConnectionStatus
    {
        public bool grab_connected { get; set; }
        public bool spf_connected { get; set; }
        public bool kdelivery_connected { get; set; }
        public bool baemin_connected { get; set; }
        public bool gojek_connected { get; set; }
        public bool befood_connected { get; set; }
        public bool xanh_connected { get; set; }
    }

    /// <summary>
    /// Holds a string-to-bool map per platform instead of a single flag, and adds shopee_connected
    /// and tiktok_connected; a whole platform entry is null when the JSON omits it.
    /// </summary>
    public class MerchantConnectionStatusV2
    {
        public Dictionary<string, bool>? grab_connected { get; set; }
        public Dictionary<string, bool>? spf_connected { get; set; }
        public Dictionary<string, bool>? kdelivery_connected { get; set; }
        public Dictionary<string, bool>? baemin_connected { get; set; }
        public Dictionary<string, bool>? gojek_connected { get; set; }
        public Dictionary<string, bool>? befood_connected { get; set; }
        public Dictionary<string, bool>? xanh_connected { get; set; }
        public Dictionary<string, bool>? shopee_connected { get; set; }
        public Dictionary<string, bool>? tiktok_connected { get; set; }
    }

    public class MerchantConnector
    {
        public string merchantId { get; set; }
        public SpfOfficialInfo? additionalInfo { get; set; }
        public string connectorId { get; set; } = string.Empty;
        public string connectorIdx { get; set; } = string.Empty;
        public string connectorName { get; set; } = string.Empty;
        public string connectorLoginKey { get; set; } = string.Empty;
        public string merchantName { get; set; } = string.Empty;
        public string merchantTokenKey { get; set; } = string.Empty;
        public string restaurantId { get; set; } = string.Empty;
        public string restaurantUser { get; set; } = string.Empty;
        public string merchantRealId { get; set; } = string.Empty;
        public string url { get; set; } = string.Empty;
        public string historyUrl { get; set; } = string.Empty;
        /// <summary>
        /// Starts as an empty map, so headers can be added without creating it first.
        /// </summary>
        public Dictionary<string, string> HeadersMap { get; set; } = new Dictionary<string, string>();
    }

    public class MerchantConnectResult
    {
        public string? message { get; set; }
        public bool connected { get; set; }
        /// <summary>
        /// Stays null when the JSON carries no store list.
        /// </summary>
        public List<MerchantInformationDto>? stores { get; set; }
    }

    public class MerchantFutureOrderDto
    {
        public List<MerchantOrder> orders { get; set; } = new();
        /// <summary>
        /// Nullable counts, so a missing count is distinct from zero.
        /// </summary>
        public int? countNewEnterReceipts { get; set; }
        public int? countUnreadNotifications { get; set; }
    }

    public class MerchantFutureRequest
    {
        /// <summary>
        /// Device data is nested here as an object, and forcingSfLoad exists both inside it and at
        /// this level as two separate values.
        /// </summary>
        public DeviceInfoDto deviceInfo { get; set; } = new();
        public MerchantPrefetchOrder prefetchOrder { get; set; } = new();
        public bool? forcingSfLoad { get; set; }
    }

    public class MerchantInformationDto
    {
        public string? merchantId { get; set; }
        public string? merchantName { get; set; }
    }
}
