/*
 * Data shapes for merchant reviews of drivers and customers. Single review records are keyed by
 * order and connector fields, search requests are paged and filtered by phone, and paged result
 * envelopes hold simpler community rows with an optional per-rating count map. Review and row
 * types keep a double rating and expose RatingInt, a rounded whole-star value computed on each
 * read and never stored.
 */
using System;
using System.Collections.Generic;
using Ralvelia.Utils.JsonConverters;

namespace Ralvelia.Models
{
    public class DriverReviewFromMerchant
    {
        public string orderId { get; set; } = string.Empty;
        public string additionalOrderId { get; set; } = string.Empty;
        public string connectorIdx { get; set; } = string.Empty;
        public string orderSource { get; set; } = string.Empty;
        public string merchantName { get; set; } = string.Empty;
        public double rating { get; set; }
        public string driverName { get; set; } = string.Empty;
        public string driverPhone { get; set; } = string.Empty;
        public long? id { get; set; }
        public string comment { get; set; } = string.Empty;
        /// <summary>
        /// Math.Round on a double rounds halves to the nearest even number before the int cast, so
        /// 4.5 gives 4, 3.5 gives 4 and 4.6 gives 5.
        /// </summary>
        public int RatingInt => (int)Math.Round(rating);
    }

    public class CustomerReviewFromMerchant
    {
        public string orderId { get; set; } = string.Empty;
        public string additionalOrderId { get; set; } = string.Empty;
        public string connectorIdx { get; set; } = string.Empty;
        public string orderSource { get; set; } = string.Empty;
        public string merchantName { get; set; } = string.Empty;
        public double rating { get; set; }

        public string customerName { get; set; } = string.Empty;
        public string customerPhone { get; set; } = string.Empty;
        public string customerAddress { get; set; } = string.Empty;
        public long? id { get; set; }
        public string comment { get; set; } = string.Empty;

        /// <summary>
        /// Uses the same half-to-even rounding as the driver review, so a 2.5 rating shows as 2
        /// stars.
        /// </summary>
        public int RatingInt => (int)Math.Round(rating);
    }

    public class CustomerReviewSearchResult
    {
        /// <summary>
        /// Starts as an empty list, so a payload without a reviews key still yields a list that can
        /// be enumerated.
        /// </summary>
        public List<CustomerReviewFromMerchant> reviews { get; set; } = [];
    }
    
    public class SearchAllDriverReviewFromMerchantDto
    {
        /// <summary>
        /// page and size default to 0 when the caller leaves them unset, and nothing here checks
        /// them.
        /// </summary>
        public int page { get; set; }
        public int size { get; set; }
        public string driverPhone { get; set; } = string.Empty;
    }

    public class SearchAllCustomerReviewFromMerchantDto
    {
        public int page { get; set; }
        public int size { get; set; }
        public string customerPhone { get; set; } = string.Empty;
    }

    public class CommunityMerchantReviewRowDto
    {
        public string merchantName { get; set; } = string.Empty;
        public double rating { get; set; }
        public string comment { get; set; } = string.Empty;
        public DateTime? createdDate { get; set; }
        public DateTime? updatedDate { get; set; }
        public int RatingInt => (int)Math.Round(rating);
    }

    public class AllDriverReviewFromMerchantDto
    {
        public List<CommunityMerchantReviewRowDto> reviews { get; set; } = [];
        public int page { get; set; }
        public int size { get; set; }
        public int totalElements { get; set; }
        public int totalPages { get; set; }
        /// <summary>
        /// Nullable and left null by default, unlike reviews, so readers must check it before
        /// looking up counts.
        /// </summary>
        public Dictionary<string, int>? ratingCountMap { get; set; }
    }

    public class AllCustomerReviewFromMerchantDto
    {
        public List<CommunityMerchantReviewRowDto> reviews { get; set; } = [];
        public int page { get; set; }
        public int size { get; set; }
        public int totalElements { get; set; }
        public int totalPages { get; set; }
        public Dictionary<string, int>? ratingCountMap { get; set; }
    }

    public class CommunityRatingBreakdownRow
    {
        public int StarLevel { get; set; }
        public int Count { get; set; }
        public double Percent { get; set; }
        /// <summary>
        /// Percent is rounded half-to-even before the 0 format is applied, so Count 3 with Percent
        /// 37.5 gives "3 (38%)", while Percent 62.5 gives "62%" rather than 63.
        /// </summary>
        public string CountPercentLabel => $"{Count} ({Math.Round(Percent):0}%)";
    }
}
