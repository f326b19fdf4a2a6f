/*
 * Models one merchant-order inventory deduction history record read from JSON, plus the tolerant
 * converters it relies on. Scalar fields pass through converters that turn mistyped or malformed
 * values into 0, null or a default enum instead of throwing. The nested merchant order is kept as
 * raw JSON text, and RawElement re-parses it on demand. BuildFullMerchantOrder and the computed
 * display properties both read from that parse. Full deserialization falls back to a minimal
 * hand-built order, and every order returned goes through Normalize.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Ralvelia.Models.Enum;
using Ralvelia.Utils;

namespace Ralvelia.Models.Inventory
{
    /// <summary>
    /// Trạng thái duyệt [Đã yêu cầu trừ kho theo đơn đã duyệt] lần đầu — merchant-order-inventory-deduction-history
    /// </summary>
    public class InventoryMerchantOrderDeductionHistoryItem
    {
        /// <summary>
        /// Through TolerantLongConverter a quoted id such as "123" reads as 123. A null,
        /// non-numeric text or an out-of-range number reads as 0, so 0 cannot be told apart from a
        /// missing id.
        /// </summary>
        [JsonPropertyName("id")]
        [JsonConverter(typeof(TolerantLongConverter))]
        public long Id { get; set; }

        [JsonPropertyName("restoOrderId")]
        [JsonConverter(typeof(TolerantLongConverter))]
        public long RestoOrderId { get; set; }

        [JsonPropertyName("orderId")]
        public string OrderId { get; set; }

        [JsonPropertyName("displayOrderId")]
        public string DisplayOrderId { get; set; }

        [JsonPropertyName("invoiceOrderId")]
        public string InvoiceOrderId { get; set; }

        /// <summary>
        /// An unknown name or an undefined number here becomes MerchantOrderSource.COMMON rather
        /// than failing the whole record; GetRawSource also falls back to this value.
        /// </summary>
        [JsonPropertyName("merchantOrderSource")]
        [JsonConverter(typeof(TolerantMerchantOrderSourceConverter))]
        public MerchantOrderSource MerchantOrderSource { get; set; }

        /// <summary>
        /// Dates that are absent, not strings, blank or unparseable all read as null rather than
        /// throwing.
        /// </summary>
        [JsonPropertyName("orderTime")]
        [JsonConverter(typeof(TolerantNullableDateTimeConverter))]
        public DateTime? OrderTime { get; set; }

        [JsonPropertyName("completeTime")]
        [JsonConverter(typeof(TolerantNullableDateTimeConverter))]
        public DateTime? CompleteTime { get; set; }

        [JsonPropertyName("restoInventoryTrackingId")]
        [JsonConverter(typeof(TolerantLongConverter))]
        public long RestoInventoryTrackingId { get; set; }

        [JsonPropertyName("fromLastTrackingDateTime")]
        [JsonConverter(typeof(TolerantNullableDateTimeConverter))]
        public DateTime? FromLastTrackingDateTime { get; set; }

        [JsonPropertyName("toLastTrackingDateTime")]
        [JsonConverter(typeof(TolerantNullableDateTimeConverter))]
        public DateTime? ToLastTrackingDateTime { get; set; }

        [JsonPropertyName("createdDate")]
        [JsonConverter(typeof(TolerantNullableDateTimeConverter))]
        public DateTime? CreatedDate { get; set; }

        [JsonPropertyName("updatedDate")]
        [JsonConverter(typeof(TolerantNullableDateTimeConverter))]
        public DateTime? UpdatedDate { get; set; }

        // ── Merchant order JSON gốc (dùng để hiển thị đầy đủ chi tiết đơn hàng) ───

        /// <summary>
        /// Raw JSON snapshot (merchant order object) — lưu đúng nguyên văn từ response.
        /// UI sẽ deserialize lên model đầy đủ chỉ khi người dùng cần hiển thị.
        /// </summary>
        [JsonPropertyName("merchantOrder")]
        [JsonConverter(typeof(RawJsonStringConverter))]
        public string MerchantOrderRaw { get; set; }

        /// <summary>
        /// Built once and shared by every instance, so System.Text.Json can cache its metadata; the
        /// object must not be changed after its first use, or the library throws.
        /// </summary>
        private static readonly JsonSerializerOptions FullOrderOptions = BuildFullOrderOptions();

        private static JsonSerializerOptions BuildFullOrderOptions()
        {
            // Only the source enum gets a tolerant converter here; a type mismatch that no
            // converter handles makes Deserialize throw, which sends BuildFullMerchantOrder to its
            // minimal fallback.
            return new JsonSerializerOptions
            {
                // Tránh lỗi field casing lệch (ví dụ API trả 'id' nhưng model có property khác tên)
                PropertyNameCaseInsensitive = true,
                Converters = { new TolerantMerchantOrderSourceConverter() }
            };
        }

        /// <summary>
        /// Parses MerchantOrderRaw on every call and returns the root only when it is a JSON
        /// object; blank text, invalid JSON, arrays and scalars all give null. Every computed
        /// property calls this again, so one read of SourceLabel parses the text three times.
        /// </summary>
        private JsonElement? RawElement()
        {
            if (string.IsNullOrWhiteSpace(MerchantOrderRaw))
                return null;

            try
            {
                using var doc = JsonDocument.Parse(MerchantOrderRaw);
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                    return null;
                // Clone copies the element out of the document's pooled buffers; without it the
                // returned element would be invalid once the using disposes doc.
                return doc.RootElement.Clone();
            }
            catch
            {
                // Any parse exception is swallowed, so callers cannot tell malformed JSON from
                // missing JSON.
                return null;
            }
        }

        /// <summary>
        /// Deserialize merchant order JSON gốc thành model đầy đủ để UI dùng lại (ViewOrderDetailPage, Popup/Print...).
        /// Nếu deserialize fail hoàn toàn → fallback map một số field tối thiểu (phục vụ debug).
        /// </summary>
        public MerchantOrder BuildFullMerchantOrder()
        {
            var raw = RawElement();
            if (raw == null)
                return null;

            var el = raw.Value;
            try
            {
                // A null result or any exception falls through to the minimal builder, so this
                // method returns null only when MerchantOrderRaw holds no usable object.
                var parsed = el.Deserialize<MerchantOrder>(FullOrderOptions);
                if (parsed != null)
                    return Normalize(parsed);
            }
            catch
            {
                // ignore
            }

            return Normalize(BuildMinimalMerchantOrder(el));
        }

        // Normalize để tránh NRE ở các converter/popup nếu API trả thiếu mảng/object.
        private static MerchantOrder Normalize(MerchantOrder o)
        {
            // Only these six members are filled in; any other null member of the order stays null,
            // and existing values are kept as they are.
            o.items ??= new List<MerchantOrderItem>();
            o.orderDiscounts ??= new List<MerchantOrderGlobalDiscount>();
            o.orderSurcharges ??= new List<MerchantOrderSurcharge>();
            o.prepaids ??= new List<MerchantOrderPrepaid>();
            o.driver ??= new MerchantOrderDriver();
            o.customer ??= new MerchantOrderCustomer();
            return o;
        }

        /// <summary>
        /// Copies a fixed set of top-level fields straight from the element. Missing or non-string
        /// text fields become empty strings and missing amounts become 0, so the result still
        /// displays when the full model could not be read.
        /// </summary>
        private static MerchantOrder BuildMinimalMerchantOrder(JsonElement el)
        {
            string ReadStr(string p) => el.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
            // Reads either a JSON number or a quoted amount; NumberStyles.Any with the invariant
            // culture reads "1,234.50" as 1234.50, and anything else yields 0.
            decimal ReadDecimal(string p)
            {
                if (!el.TryGetProperty(p, out var v))
                    return 0;
                if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d))
                    return d;
                if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var ds))
                    return ds;
                return 0;
            }

            var order = new MerchantOrder
            {
                orderId = ReadStr("orderId") ?? string.Empty,
                displayOrderId = ReadStr("displayOrderId") ?? string.Empty,
                connectorIdx = ReadStr("connectorIdx") ?? string.Empty,
                connectorMerchantName = ReadStr("connectorMerchantName") ?? string.Empty,
                serviceType = ReadStr("serviceType") ?? string.Empty,
                orderNote = ReadStr("orderNote") ?? string.Empty,
                totalDisplay = ReadDecimal("totalDisplay"),
                subTotalDisplay = ReadDecimal("subTotalDisplay"),
            };

            var srcStr = ReadStr("orderSource");
            // Enum names match case-insensitively, so "grab" and "GRAB" both parse; a missing or
            // unrecognised value leaves orderSource unset.
            if (!string.IsNullOrEmpty(srcStr) && System.Enum.TryParse<MerchantOrderSource>(srcStr, true, out var src))
                order.orderSource = src;
            var stStr = ReadStr("orderStatus");
            if (!string.IsNullOrEmpty(stStr) && System.Enum.TryParse<MerchantOrderStatus>(stStr, true, out var st))
                order.orderStatus = st;

            return order;
        }

        // ── Helper view-model properties ─────────────────────────────────────────

        private string GetRawString(string prop)
        {
            // Returns the top-level property only when it is a JSON string; a number or nested
            // value under that name gives null.
            var raw = RawElement();
            if (raw == null)
                return null;

            var el = raw.Value;
            return el.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        }

        /// <summary>
        /// Applies the same rules as ReadDecimal but parses the raw JSON again on each call. For
        /// example, a totalDisplay of 150000 or "150000" both give 150000, and a missing field
        /// gives 0.
        /// </summary>
        private decimal GetRawDecimal(string prop)
        {
            var raw = RawElement();
            if (raw == null)
                return 0;

            var el = raw.Value;
            if (!el.TryGetProperty(prop, out var v))
                return 0;
            if (v.ValueKind == JsonValueKind.Number && v.TryGetDecimal(out var d))
                return d;
            if (v.ValueKind == JsonValueKind.String && decimal.TryParse(v.GetString(), NumberStyles.Any, CultureInfo.InvariantCulture, out var ds))
                return ds;
            return 0;
        }

        /// <summary>
        /// Prefers the orderSource inside the nested JSON and falls back to the record's own
        /// MerchantOrderSource when that value is absent or unparseable.
        /// </summary>
        private MerchantOrderSource GetRawSource()
        {
            var src = GetRawString("orderSource");
            return !string.IsNullOrEmpty(src) && System.Enum.TryParse<MerchantOrderSource>(src, true, out var parsed)
                ? parsed
                : MerchantOrderSource;
        }

        /// <summary>Tổng tiền đơn (từ merchant order JSON, totalDisplay)</summary>
        [JsonIgnore]
        public decimal TotalDisplay => GetRawDecimal("totalDisplay");

        /// <summary>Nhãn nguồn đơn (vd: "KT001.Grab", "DK-Auto")</summary>
        [JsonIgnore]
        public string SourceLabel => BuildSourceLabel(GetRawSource(), GetRawString("connectorIdx"), GetRawString("serviceType"));

        /// <summary>true nếu đã có merchant order JSON (đã click Xem)</summary>
        [JsonIgnore]
        public bool HasMerchantOrder => RawElement() != null;

        /// <summary>
        /// Combines source, connector index and service type into a short display label. GRAB with
        /// connectorIdx "KT001" gives "KT001.Grab". KDLRY with "KT001" and serviceType "Auto" gives
        /// "KT001.DK-Auto", and with neither it gives "DK". RESTO and WEBSITE ignore the connector
        /// and show the service type when it is present. COMMON and any unlisted source give "Tại
        /// quán".
        /// </summary>
        private static string BuildSourceLabel(MerchantOrderSource source, string connectorIdx, string serviceType) =>
            source switch
            {
                MerchantOrderSource.GRAB => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.Grab" : "Grab",
                MerchantOrderSource.SPF => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.SPF" : "SPF",
                MerchantOrderSource.KDLRY => $"{(!string.IsNullOrEmpty(connectorIdx) ? connectorIdx + "." : "")}DK{(!string.IsNullOrEmpty(serviceType) ? "-" + serviceType : "")}",
                MerchantOrderSource.BAEMIN => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.BAE" : "BAE",
                MerchantOrderSource.GOJEK => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.Gojek" : "Gojek",
                MerchantOrderSource.BEFOOD => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.BE" : "BE",
                MerchantOrderSource.RESTO => !string.IsNullOrEmpty(serviceType) ? serviceType : "Tại quán",
                MerchantOrderSource.XANH => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.Xanh" : "Xanh",
                MerchantOrderSource.SHOPEE => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.Shopee" : "Shopee",
                MerchantOrderSource.TIKTOK => !string.IsNullOrEmpty(connectorIdx) ? $"{connectorIdx}.TikTok" : "TikTok",
                MerchantOrderSource.WEBSITE => !string.IsNullOrEmpty(serviceType) ? serviceType : "WEB",
                _ => "Tại quán",
            };
    }

    /// <summary>
    /// Optional date range filter for history queries; both ends use the default DateTime handling,
    /// not the tolerant converter.
    /// </summary>
    public class InventoryMerchantOrderDeductionHistoryCriteria
    {
        [JsonPropertyName("fromDate")]
        public DateTime? FromDate { get; set; }

        [JsonPropertyName("toDate")]
        public DateTime? ToDate { get; set; }
    }

    /// <summary>
    /// Converter nguồn đơn nhiều phong cách — tránh lỗi deserialize khi thêm enum mới.
    /// </summary>
    public class TolerantMerchantOrderSourceConverter : JsonConverter<MerchantOrderSource>
    {
        /// <summary>
        /// A name string is matched case-insensitively, and a number is accepted only if it is a
        /// defined member. Any other value becomes COMMON, so a source value this enum lacks does
        /// not fail the whole record.
        /// </summary>
        public override MerchantOrderSource Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.String)
            {
                var s = reader.GetString();
                if (!string.IsNullOrEmpty(s) && System.Enum.TryParse<MerchantOrderSource>(s, true, out var e))
                    return e;
            }
            else if (reader.TokenType == JsonTokenType.Number && reader.TryGetInt32(out var n))
            {
                if (System.Enum.IsDefined(typeof(MerchantOrderSource), n))
                    return (MerchantOrderSource)n;
            }

            return MerchantOrderSource.COMMON;
        }

        /// <summary>
        /// Writes the member name, not its number, so the output reads back through the string
        /// branch of Read.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, MerchantOrderSource value, JsonSerializerOptions options)
        {
            writer.WriteStringValue(value.ToString());
        }
    }

    /// <summary>
    /// ID Long có thể string / number — tránh crash khi API trả silent theo từng overload.
    /// </summary>
    public class TolerantLongConverter : JsonConverter<long>
    {
        /// <summary>
        /// A number too large for a long, a non-numeric string or any other token reads as 0; for
        /// example, "42" and 42 both give 42.
        /// </summary>
        public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Number:
                    return reader.TryGetInt64(out var n) ? n : 0;
                case JsonTokenType.String:
                    var s = reader.GetString();
                    return long.TryParse(s, out var l2) ? l2 : 0;
                default:
                    return 0;
            }
        }

        public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    public class TolerantIntConverter : JsonConverter<int>
    {
        /// <summary>
        /// Same rules as TolerantLongConverter but for int, so values beyond the int range read as
        /// 0.
        /// </summary>
        public override int Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Number:
                    return reader.TryGetInt32(out var n) ? n : 0;
                case JsonTokenType.String:
                    var s = reader.GetString();
                    return int.TryParse(s, out var v2) ? v2 : 0;
                default:
                    return 0;
            }
        }

        public override void Write(Utf8JsonWriter writer, int value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    public class TolerantNullableDateTimeConverter : JsonConverter<DateTime?>
    {
        /// <summary>
        /// Only string tokens are considered; numbers, booleans and null all give null.
        /// RoundtripKind keeps the Kind from the text: a trailing Z gives a UTC value, and no zone
        /// gives an unspecified one.
        /// </summary>
        public override DateTime? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType != JsonTokenType.String)
                return null;

            var s = reader.GetString();
            if (string.IsNullOrWhiteSpace(s))
                return null;

            return DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var dt)
                ? dt
                : null;
        }

        /// <summary>
        /// Writes an ISO 8601 string when there is a value and JSON null otherwise, and Read
        /// accepts both.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, DateTime? value, JsonSerializerOptions options)
        {
            if (value.HasValue)
                writer.WriteStringValue(value.Value);
            else
                writer.WriteNullValue();
        }
    }

    public class TolerantDecimalConverter : JsonConverter<decimal>
    {
        /// <summary>
        /// Reads numbers directly and quoted numbers with NumberStyles.Any and the invariant
        /// culture; anything unreadable becomes 0.
        /// </summary>
        public override decimal Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.Number:
                    return reader.TryGetDecimal(out var d) ? d : 0;
                case JsonTokenType.String:
                    var s = reader.GetString();
                    return decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out var d2) ? d2 : 0;
                default:
                    return 0;
            }
        }

        public override void Write(Utf8JsonWriter writer, decimal value, JsonSerializerOptions options)
        {
            writer.WriteNumberValue(value);
        }
    }

    /// <summary>
    /// Giữ nguyên raw JSON object lồng nhau thành chuỗi, tránh failure khi schema thay đổi.
    /// </summary>
    public class RawJsonStringConverter : JsonConverter<string>
    {
        /// <summary>
        /// Captures the whole nested value, whatever its shape, as its exact JSON text. ParseValue
        /// moves the reader past the value, as the serializer requires of a converter. Only a JSON
        /// null maps to null, and RawElement later rejects text that is not an object.
        /// </summary>
        public override string Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
                return null;

            using var doc = JsonDocument.ParseValue(ref reader);
            var root = doc.RootElement;
            return root.GetRawText();
        }

        /// <summary>
        /// Blank strings are written as JSON null. Other text is parsed and written as nested JSON
        /// rather than a quoted string, so text that is not valid JSON makes JsonDocument.Parse
        /// throw during serialization.
        /// </summary>
        public override void Write(Utf8JsonWriter writer, string value, JsonSerializerOptions options)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                writer.WriteNullValue();
                return;
            }

            using var doc = JsonDocument.Parse(value);
            doc.RootElement.WriteTo(writer);
        }
    }
}
