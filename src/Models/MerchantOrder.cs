/*
 * Describes one merchant order as exchanged over JSON. This covers the order with its customer,
 * driver, line items, discounts, surcharges, prepayments, timestamps, print states and payment QR
 * details, plus the nested types those members use, a history envelope holding a list of orders,
 * and the single accepted sort key. Several decimal, float and enum members are read through
 * custom System.Text.Json converters instead of the default handling. Members with initializers
 * start empty, so a payload that omits them still gives non-null values, while members without
 * initializers stay null when absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Ralvelia.Models.Enum;
using Ralvelia.Utils.JsonConverters;
namespace Ralvelia.Models;

public class MerchantOrder
{
    public string orderId { get; set; } = string.Empty;
    
    public string displayOrderId { get; set; } = string.Empty;
    
    /// <summary>
    /// driver and customer start as empty objects, whereas deliveryPartner, electronicInvoice and
    /// mexOPT have no initializer and stay null when the payload omits them.
    /// </summary>
    public MerchantOrderDriver driver { get; set; } = new();
    
    public MerchantOrderCustomer customer { get; set; } = new();

    public int? orderIndex { get; set; }
    
    /// <summary>
    /// With default serializer settings, the list initializers apply only when the key is absent;
    /// an explicit JSON null still replaces them with null.
    /// </summary>
    public List<MerchantOrderItem> items { get; set; }  = [];
    
    public List<MerchantOrderGlobalDiscount> orderDiscounts { get; set; } = [];
    
    public List<MerchantOrderSurcharge> orderSurcharges { get; set; } = [];

    public List<long> appliedSalesProgramIds { get; set; } = [];
    
    public List<MerchantOrderPrepaid> prepaids { get; set; } = [];

    /// <summary>
    /// Bound through DecimalNullToZeroConverter instead of the built-in decimal handling, and that
    /// converter decides what a null token becomes.
    /// </summary>
    [JsonConverter(typeof(DecimalNullToZeroConverter))]
    public decimal totalDisplay { get; set; }
    
    [JsonConverter(typeof(DecimalNullToZeroConverter))]
    public decimal subTotalDisplay { get; set; }
    
    /// <summary>
    /// Uses its own float converter, separate from the decimal one above. The property is
    /// non-nullable, so whatever that converter returns must be a plain float.
    /// </summary>
    [JsonConverter(typeof(FloatNullNaNToZeroConverter))]
    public float merchantFeePercent { get; set; }

    public string orderNote { get; set; } = string.Empty;
    
    /// <summary>
    /// Defaults to false when the key is absent, but as a bool? it can still hold null if the
    /// payload sends null; isMergedOrder behaves the same way.
    /// </summary>
    public bool? temporaryOrder { get; set; } = false;
    
    public string serviceType { get; set; } = string.Empty;
    
    public string billHeader { get; set; } = string.Empty;
    
    public string billFooter { get; set; } = string.Empty;
    
    /// <summary>
    /// The order-level prepaid amount and type sit beside the prepaids list, and nothing in this
    /// class computes one from the other.
    /// </summary>
    public decimal? prepaidAmount { get; set; }
    
    /// <summary>
    /// Read through TolerantRestoPaymentTypeConverter rather than default enum handling. It is
    /// nullable, so code using it must handle a missing value.
    /// </summary>
    [JsonConverter(typeof(TolerantRestoPaymentTypeConverter))]
    public RestoPaymentType? prepaidRestoPaymentType { get; set; }
    
    public DateTime? jalnoroReceiveTime { get; set; }
    
    public DateTime? orderTime { get; set; }
    
    public DateTime? pickupTime { get; set; }
    
    public DateTime? completeTime { get; set; }
    
    public DateTime? canceledTime { get; set; }
    
    public DateTime? expectedDeliveryTime { get; set; }
    
    public DateTime? kitchenReadyTime { get; set; }
    
    public DateTime? kitchenAcceptTime { get; set; }
    
    public string connectorIdx { get; set; } = string.Empty;
    
    public string connectorMerchantName { get; set; } = string.Empty;
    
    public decimal? merchantFeePercentAmount { get; set; }
    
    public decimal? taxFee { get; set; }
    
    public bool isFullEntity { get; set; }
    
    public string restoPaymentStatus { get; set; } = string.Empty;
    
    public bool cash { get; set; }
    
    public bool shipperInternal { get; set; }
    
    public int? statusCode { get; set; }
    
    /// <summary>
    /// canceledPrintStatus, printStatus and printLabelStatus are non-nullable and take the enum's
    /// default value when absent, while printKitchenStatus is nullable.
    /// </summary>
    public PrintStatus canceledPrintStatus { get; set; }
    
    public float windows1252 { get; set; }
    public float windows1258 { get; set; }
    public float tcvn1 { get; set; }
    public float tcvn2 { get; set; }
    public float bitmap { get; set; }
    
    public MerchantOrderDeliveryPartner deliveryPartner { get; set; }

    public float? distanceToMerchant { get; set; }
    public bool? isNewCustomer { get; set; }
    
    public bool? orderEdited { get; set; }
    public DateTime? OrderEditedTime { get; set; }
    
    public ElectronicInvoice electronicInvoice { get; set; }
    
    public PrintStatus printStatus { get; set; }
    
    public PrintStatus printLabelStatus { get; set; }
    public PrintStatus? printKitchenStatus { get; set; }
    
    public string restoPaymentQrCode { get; set; } = string.Empty;
    
    public string vietQRCode { get; set; } = string.Empty;
    
    public string vietQRAccountName { get; set; } = string.Empty;
    
    public string vietQRBankName { get; set; } = string.Empty;
    
    public string vietQRAccountNo { get; set; } = string.Empty;
    
    public bool? isMergedOrder { get; set; } = false;

#region FROM RESTO MERCHANT SIDE
    public string fromOriginalOrderIds { get; set; } = string.Empty;
    
    /// <summary>
    /// The string members in this region have no initializer, so unlike the ones above they are
    /// null, not empty, when the payload omits them.
    /// </summary>
    public string mergedOrderId { get; set; }
    
    /// <summary>
    /// Both print counts default to 0 when absent.
    /// </summary>
    public int printBillCount { get; set; }
    
    public int printLabelCount { get; set; }
    
    public MerchantOrderMexOPT mexOPT { get; set; }
    
    public string merchantStaffName { get; set; }
    
    public string completeMerchantStaff { get; set; }
    
    /// <summary>
    /// A single nullable paymentMethod, read through its own tolerant converter, sits beside the
    /// paymentMethods list, which has no initializer and can be null.
    /// </summary>
    [JsonConverter(typeof(TolerantRestoPaymentMethodConverter))]
    public RestoPaymentMethod? paymentMethod { get; set; }
    
    public List<MerchantOrderPaymentMethod> paymentMethods { get; set; }
    
    public string cancelReason { get; set; }
    
    public bool? orderAmountFinalized { get; set; }
    
    public MerchantOrderSource orderSource { get; set; }
    
    public MerchantOrderStatus orderStatus { get; set; }
    
    public DateTime? orderStartTime { get; set; }

    public DateTime? orderEndTime { get; set; }

    /// <summary>
    /// hourUsage is nullable, and nothing here derives it from orderStartTime and orderEndTime.
    /// </summary>
    public double? hourUsage { get; set; }
    
    public int? shippingMethod { get; set; }
    
    public string shippingName { get; set; }

    public bool? allowCancel { get; set; }
    
    public string restoOrderType { get; set; }
#endregion
}

/// <summary>
/// One line of an order. fare and discountInfo start as empty objects, so their decimal price
/// fields read as 0 before data arrives, and comboItems starts as an empty list.
/// </summary>
public class MerchantOrderItem
{
    public string name { get; set; } = string.Empty;
    
    public MerchantOrderItemFee fare { get; set; } = new();
    
    /// <summary>
    /// quantity is a nullable double, so it can hold a fractional quantity or no quantity at all;
    /// readyQuantity and oldQuantity use the same type.
    /// </summary>
    public double? quantity { get; set; }
    
    public bool isModifier { get; set; }
    
    public string comment { get; set; } = string.Empty;
    
    public MerchantOrderItemDiscount discountInfo { get; set; } = new();
    
    public float? vatRate { get; set; }

    public string itemId { get; set; } = string.Empty;
    
    public List<MerchantOrderComboItem> comboItems { get; set; } = new();
    
    public string atDishFormula { get; set; } = string.Empty;

    public string unit { get; set; } = string.Empty;

#region FROM RESTO MERCHANT SIDE
    /// <summary>
    /// Each member in this region is nullable or, for originalOrderId, an uninitialized string, so
    /// all of them are null when absent.
    /// </summary>
    public bool? readyForUse  { get; set; }
    
    public long? dishId { get; set; }
    
    public double? readyQuantity { get; set; }

    public long? restoOrderDishId { get; set; }
    
    public long? linkedDishId { get; set; }
    
    public string originalOrderId { get; set; } 
    
    public long? salesProgramId { get; set; }
    public bool? chargingByTimeUsage { get; set; }
    
    public DishEditState? editedState { get; set; }
    
    public DateTime? editedTime { get; set; }
    
    public double? oldQuantity { get; set; }
#endregion
}

public class MerchantOrderItemDiscount
{
    public decimal itemDiscountPrice { get; set; } 
    
    public string discountName { get; set; } = string.Empty;
}

public class MerchantOrderItemFee
{
    /// <summary>
    /// Unlike the other types here, these members use snake_case names, which become the JSON keys
    /// unless serializer options rename them.
    /// </summary>
    public decimal original_price { get; set; }
    
    public bool has_promotion { get; set; }
    
    public decimal discount_price { get; set; }
}

public class MerchantOrderCustomer
{
    public string name { get; set; } = string.Empty;
    
    public string mobileNumber { get; set; } = string.Empty; // Số điện thoại
    
    public string comment { get; set; } = string.Empty;
    
    public string address { get; set; } = string.Empty;
    
    public string avatar { get; set; } = string.Empty;
    
    public string email { get; set; } = string.Empty;
    
    public double? addressLat { get; set; }
    
    public double? addressLng { get; set; }

    public float? rating { get; set; }
    
    /// <summary>
    /// The invoice fields have no initializer and are null until set.
    /// </summary>
    public string companyName { get; set; }
    
    public string taxNumber { get; set; }
    
    public string invoiceName { get; set; }
    
    public string invoiceAddress { get; set; }
    
    public string invoiceEmail { get; set; }
    
    public string invoicePhone { get; set; }
    
    /// <summary>
    /// Both System.Text.Json and Newtonsoft.Json ignore this computed flag. It is true when
    /// taxNumber or invoiceName is non-empty, and the other invoice fields do not affect it; for
    /// example, taxNumber null with invoiceName "" gives false.
    /// </summary>
    [JsonIgnore]
    [Newtonsoft.Json.JsonIgnore]
    public bool HasUpdatedInvoiceInfo =>
        !String.IsNullOrEmpty(this.taxNumber) ||
        !String.IsNullOrEmpty(this.invoiceName);
}

public class MerchantOrderDriver
{
    public string name { get; set; } = string.Empty;
    
    public string avatar { get; set; } = string.Empty;
    
    public string mobileNumber { get; set; } = string.Empty;
    public float? rating { get; set; }
}

public class MerchantOrderComboItem
{
    public string name { get; set; } = string.Empty;

    public float? unitQuantity { get; set; }
    
    public string atDishFormula { get; set; } = string.Empty;
    
    public bool? chargingByTimeUsage { get; set; }
    
    public double? minimumHourUsage { get; set; }
    
    public bool? itemSelectable { get; set; }
    
    public string itemGroup { get; set; }
}

public class MerchantOrderDeliveryPartner
{
    public string deliveryID { get; set; } = string.Empty;
    
    public string orderUUID { get; set; } = string.Empty;
    
    public string status { get; set; } = string.Empty;
    
    public string statusCode { get; set; } = string.Empty;
    
    public bool? allowToCancel { get; set; }
    
    public decimal? amount { get; set; }

    public string trackingURL { get; set; } = string.Empty;
    
    public string linkGrabSupport { get; set; } = string.Empty;
    
    public string deliveryPartnerType { get; set; } = string.Empty;
    
    public string driverName { get; set; } = string.Empty;
    
    public string driverPhone { get; set; } = string.Empty;
    
    public string driverVehicleLicensePlate { get; set; } = string.Empty;
    
    public string driverVehicleModel { get; set; } = string.Empty;
    
    public string driverVehiclePhysicalVehicleType { get; set; } = string.Empty;
    
    public float? driverRating { get; set; }
    
    public decimal? cashOnDeliveryAmount { get; set; }
    
    public DateTime? timelineCreate { get; set; }
    
    public DateTime? timelinePickup { get; set; }
    
    public DateTime? timelineDropoff { get; set; }
    
    public DateTime? timelineCompleted { get; set; }
}

public class MerchantOrderPrepaid
{
    public long id { get; set; }
    
    public decimal prepaidAmount { get; set; }
    
    [JsonConverter(typeof(TolerantRestoPaymentTypeConverter))]
    public RestoPaymentType? prepaidRestoPaymentType { get; set; }

    /// <summary>
    /// prepaidTime is non-nullable, so a prepaid entry without it ends up with DateTime.MinValue.
    /// </summary>
    public DateTime prepaidTime { get; set; }
}

#region FROM RESTO MERCHANT SIDE

public class MerchantOrderHistoryDto
{
    /// <summary>
    /// The fee sits beside the orders list and is not computed from it here.
    /// </summary>
    public decimal grabAdsFee { get; set; }
    
    public List<MerchantOrder> orders { get; set; } = [];
}

public class MerchantOrderGlobalDiscount
{
    public string discountType { get; set; } = string.Empty;
    
    public string discountName { get; set; } = string.Empty;
    
    public decimal discountAmountValue { get; set; }
    
    public bool isOrderLevel { get; set; }
    
    public string originalOrderId { get; set; }
}

public class MerchantOrderSurcharge
{
    public string surchargeType { get; set; } = string.Empty;
    
    public string surchargeName { get; set; } = string.Empty;
    
    public decimal surchargeAmountValue { get; set; }
    
    public bool isOrderLevel { get; set; }
    
    public string originalOrderId { get; set; }
    
    /// <summary>
    /// originalSurchargeId is a plain long and becomes 0 when absent, while relatedSurchargeId is
    /// nullable and stays null.
    /// </summary>
    public long originalSurchargeId { get; set; }
    
    public long? relatedSurchargeId { get; set; }
}


public class MerchantOrderMexOPT
{
    /// <summary>
    /// Each member is nullable, so an absent value stays null rather than becoming 0.
    /// </summary>
    public int? submittedOPTFromMex { get; set; }
    
    public DateTime? estimatedOPTDoneAt { get; set; }
    
    public int? remainEditableOPTInSec { get; set; }
    
    public int? actualOPT { get; set; }
    
    public int? maximumAdditionOPT { get; set; }
    
    public int? maximumSubtractionOPT { get; set; }
    
    public int? sourceOPT { get; set; }
}

/// <summary>
/// The only accepted sort key. IsValid is an exact, case-sensitive comparison, so
/// "jalnoro_receive_time" is rejected.
/// </summary>
public static class MerchantOrderSortType
{
    public const string JALNORO_RECEIVE_TIME = "JALNORO_RECEIVE_TIME";
    
    /// <summary>
    /// Null, empty or any other string returns false.
    /// </summary>
    public static bool IsValid(string value) => value == JALNORO_RECEIVE_TIME;
}

#endregion
