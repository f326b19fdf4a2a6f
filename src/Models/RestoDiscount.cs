/*
 * Represents a discount definition: amount with optional cap and minimum order total, expiry, type
 * as a string, and id lists restricting it to customers, dishes or users.
 */
using System;
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public class RestoDiscount
    {
        public long id { get; set; }
        public string name { get; set; } = string.Empty;
        public string? code { get; set; }
        public decimal amount { get; set; }
        public decimal? maxAmount { get; set; }
        public decimal? minTotalAmount { get; set; }
        public bool hideOnWebsite { get; set; }
        public DateTime? expiredDate { get; set; }
        public string restoDiscountType { get; set; } = string.Empty;
        public bool? isShippingDiscount { get; set; }
        public int? sortIndex { get; set; }
        public int? numberOfUsage { get; set; }
        public List<long> specificCustomerIds { get; set; } = [];
        public List<long> specificBuyDishIds { get; set; } = [];
        public List<long> specificUserIds { get; set; } = [];
        /// <summary>
        /// Declared nullable, unlike the other id lists, so code reading it must allow null even
        /// though it starts empty.
        /// </summary>
        public List<long>? specificContactBookIds { get; set; } = [];
        public int? usedCount { get; set; }
    }
}
