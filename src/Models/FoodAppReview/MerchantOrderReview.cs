/*
 * A review as deserialized from JSON, with its replies and related orders, plus two computed
 * properties that JsonIgnore keeps out of serialization. Those properties reconcile two date
 * sources, the typed CreatedAt and the raw ReviewCreatedAtStr. EffectiveCreatedAt yields a
 * DateTime and DisplayDate yields text, and they check the two sources in opposite order.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.FoodAppReview
{
    public class MerchantOrderReview
    {
        [JsonPropertyName("reviewID")]
        public string? ReviewID { get; set; }

        [JsonPropertyName("reviewName")]
        public string? ReviewName { get; set; }

        [JsonPropertyName("createdAt")]
        public DateTime? CreatedAt { get; set; }

        [JsonPropertyName("reviewCreatedAtStr")]
        public string? ReviewCreatedAtStr { get; set; }
        
        [JsonPropertyName("comment")]
        public string? Comment { get; set; }

        /// <summary>
        /// Non-nullable, so a response without a "rating" key leaves it at 0.
        /// </summary>
        [JsonPropertyName("rating")]
        public double Rating { get; set; }

        [JsonPropertyName("orderId")]
        public string? OrderId { get; set; }

        [JsonPropertyName("additionalOrderId")]
        public string? AdditionalOrderId { get; set; }

        [JsonPropertyName("orderSource")]
        public string? OrderSource { get; set; }

        [JsonPropertyName("connectorIdx")]
        public string? ConnectorIdx { get; set; }

        [JsonPropertyName("connectorMerchantName")]
        public string? ConnectorMerchantName { get; set; }

        [JsonPropertyName("orderItems")]
        public List<string>? OrderItems { get; set; }

        [JsonPropertyName("imageUrls")]
        public List<string>? ImageUrls { get; set; }

        [JsonPropertyName("reviewReplies")]
        public List<MerchantOrderReviewReply>? ReviewReplies { get; set; }

        [JsonPropertyName("relatedMerchantOrders")]
        public List<MerchantOrder>? RelatedMerchantOrders { get; set; }

        [JsonIgnore]
        public DateTime? EffectiveCreatedAt
        {
            get
            {
                // CreatedAt wins whenever it has a value, and the string is parsed only as a
                // fallback. With a null provider, TryParse uses the current culture. RoundtripKind
                // keeps the kind the string implies: a trailing Z gives Utc, and a string with no
                // offset stays Unspecified.
                if (CreatedAt.HasValue) return CreatedAt;
                if (!string.IsNullOrWhiteSpace(ReviewCreatedAtStr) && DateTime.TryParse(ReviewCreatedAtStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    return parsed;
                return null;
            }
        }

        [JsonIgnore]
        public string DisplayDate
        {
            get
            {
                // The string takes priority over CreatedAt here, the reverse of
                // EffectiveCreatedAt.
                if (!string.IsNullOrWhiteSpace(ReviewCreatedAtStr))
                {
                    if (DateTime.TryParse(ReviewCreatedAtStr, null, System.Globalization.DateTimeStyles.RoundtripKind, out var parsed))
                    {
                        // Only parseable strings containing 'T' are reformatted after conversion
                        // to local time, and ToLocalTime treats one without an offset as UTC.
                        // Other parseable strings, such as a bare date, come back unchanged, as do
                        // strings that fail to parse.
                        if (ReviewCreatedAtStr.Contains('T'))
                            return parsed.ToLocalTime().ToString("dd/MM/yyyy HH:mm");
                        return ReviewCreatedAtStr;
                    }
                    return ReviewCreatedAtStr;
                }
                // With no string, CreatedAt is shown in the same local format. When both are
                // missing, the result is an empty string.
                return CreatedAt?.ToLocalTime().ToString("dd/MM/yyyy HH:mm") ?? "";
            }
        }
    }

    public class MerchantOrderReviewReply
    {
        [JsonPropertyName("replyID")]
        public string? ReplyID { get; set; }

        [JsonPropertyName("createdAt")]
        public DateTime? CreatedAt { get; set; }

        [JsonPropertyName("comment")]
        public string? Comment { get; set; }
    }
}
