/*
 * Carries a full order as exchanged with the server: ids, dishes, status, type, source, payment
 * details, delivery and pickup coordinates, amounts, merge links, customer contact data,
 * discounts, surcharges and device info. Most text fields default to empty strings and lists to
 * new empty lists, so a fresh order can be filled and serialized without null checks. A second
 * class carries a payment type change using enums where this class holds strings.
 */
using Ralvelia.Models.Enum;
using System;
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public class RestoOrder
    {
        /// <summary>
        /// Nullable, unlike userid and storeId, which stay 0 when not set.
        /// </summary>
        public long? id { get; set; }
        public long userid { get; set; }
        public long storeId { get; set; }
        public long? customerId { get; set; }
        public long? merchantStaffId { get; set; }
        public string orderId { get; set; } = string.Empty;
        public List<RestoOrderDish> restoOrderDishes { get; set; } = new();
        public string restoOrderStatus { get; set; } = string.Empty;
        public bool? shipperInternal { get; set; }
        public double? deliveryLat { get; set; }
        public double? deliveryLong { get; set; }
        public string restoOrderType { get; set; } = string.Empty;
        public string restoOrderSource { get; set; } = string.Empty;
        public string? restoPaymentMethod { get; set; }
        /// <summary>
        /// A list of payment methods alongside the single restoPaymentMethod string; it stays null
        /// unless set.
        /// </summary>
        public List<RestoOrderPaymentMethod>? restoOrderPaymentMethods { get; set; }
        public decimal? customerGivingAmount { get; set; }
        public DateTime? expectedDeliveryTime { get; set; }
        public double? pickupLat { get; set; }
        public double? pickupLong { get; set; }
        public long? restoTableId { get; set; }
        /// <summary>
        /// totalAmount always has a value, while prepaidAmount and customerGivingAmount stay null
        /// when not given.
        /// </summary>
        public decimal totalAmount { get; set; }
        public decimal? prepaidAmount { get; set; }
        /// <summary>
        /// Starts as false rather than null, so a fresh order sends false unless changed;
        /// temporaryOrder follows the same rule.
        /// </summary>
        public bool? isMergedOrder { get; set; } = false;
        /// <summary>
        /// Merge links are plain strings defaulting to empty, while childRestoOrderId is a nullable
        /// numeric id.
        /// </summary>
        public string fromOriginalOrderIds { get; set; } = string.Empty;
        public string mergedOrderId { get; set; } = string.Empty;
        public long? childRestoOrderId { get; set; }
        public string cancelReason { get; set; } = string.Empty;
        public string customerName { get; set; } = string.Empty;
        public string customerPhone { get; set; } = string.Empty;
        public string customerEmail { get; set; } = string.Empty;
        public string deliveryAddress { get; set; } = string.Empty;
        public string restoPaymentType { get; set; } = string.Empty;
        public string restoPaymentQrCode { get; set; } = string.Empty;
        public string comment { get; set; } = string.Empty;
        public bool? temporaryOrder { get; set; } = false;
        public string pickupAddress { get; set; } = string.Empty;
        public string restoTableName { get; set; } = string.Empty;
        public List<RestoOrderDiscount> restoOrderDiscounts { get; set; } = [];
        public long? contactBookId { get; set; }
        /// <summary>
        /// Device info starts as a new object, so a fresh order serializes it instead of null.
        /// </summary>
        public DeviceInfoDto deviceInfo { get; set; } = new();
        public List<long> appliedSalesPrograms { get; set; } = [];
        public List<RestoOrderSurcharge> restoOrderSurcharges { get; set; } = new List<RestoOrderSurcharge>();
    }

    /// <summary>
    /// Uses the RestoPaymentType and RestoPaymentMethod enums; restoPaymentType is non-nullable and
    /// holds the enum's default when not set.
    /// </summary>
    public class RestoOrderChangePaymentTypeDto
    {
        public RestoPaymentType restoPaymentType { get; set; }
        public RestoPaymentMethod? restoPaymentMethod { get; set; }
        public List<RestoOrderPaymentMethod>? restoOrderPaymentMethods { get; set; }
    }
}
