/*
 * JSON shapes for fetching paged reviews and building review requests. The JsonPropertyName
 * strings fix the wire keys, so a property can be renamed freely but changing an attribute string
 * changes the JSON. CrmFoodAppReviewInfo leaves every field nullable, so any of them may be
 * missing after deserialization.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.FoodAppReview
{
    public class CrmFoodAppReviewInfo
    {
        [JsonPropertyName("reviews")]
        public List<MerchantOrderReview>? Reviews { get; set; }

        [JsonPropertyName("hasNextPage")]
        public bool? HasNextPage { get; set; }

        [JsonPropertyName("total")]
        public int? Total { get; set; }
        
        [JsonPropertyName("errorMessage")]
        public string? ErrorMessage { get; set; }
    }

    public class PaginatedReviewResult
    {
        /// <summary>
        /// Starts as an empty list, unlike CrmFoodAppReviewInfo.Reviews, so a result with no
        /// reviews can still be enumerated without a null check.
        /// </summary>
        public List<MerchantOrderReview> Reviews { get; set; } = new();
        public bool? HasNextPage { get; set; }
        public int? Total { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class GrabReviewRequest
    {
        /// <summary>
        /// Dates are plain strings here, so their format is whatever the caller sets; this type
        /// does not check it.
        /// </summary>
        [JsonPropertyName("fromDate")]
        public string? FromDate { get; set; }

        [JsonPropertyName("toDate")]
        public string? ToDate { get; set; }
    }

    public class PaginatedReviewRequest
    {
        [JsonPropertyName("page")]
        public int Page { get; set; }

        [JsonPropertyName("pageSize")]
        public int PageSize { get; set; }
    }

    public class SpfReviewRequest
    {
        [JsonPropertyName("connectorToPrefetchOrderJson")]
        public Dictionary<string, string> ConnectorToPrefetchOrderJson { get; set; } = new();
    }
}
