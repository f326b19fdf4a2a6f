/*
 * String constants for arranging marketplace shipments. They cover the handover choice, a warning
 * code, the outcome and the error codes. Each constant's value equals its own name.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.ShippingDocuments;

/// <summary>
/// PICKUP and DROP_OFF are the only handover values defined; DROP_OFF keeps its underscore in the
/// string.
/// </summary>
public static class HandoverMethod
{
    public const string PICKUP = "PICKUP";
    public const string DROP_OFF = "DROP_OFF";
}

public static class ShipmentOptionsWarning
{
    public const string TIME_SLOTS_UNAVAILABLE = "TIME_SLOTS_UNAVAILABLE";
}

/// <summary>
/// Plain strings rather than enums, so a code outside these lists can still be held and compared
/// without a parse failure.
/// </summary>
public static class ArrangeShipmentOutcome
{
    public const string ARRANGED = "ARRANGED";
    public const string ALREADY_ARRANGED = "ALREADY_ARRANGED";
    public const string FAILED = "FAILED";
}

/// <summary>
/// Shares several codes with ShippingDocumentError using identical text, such as INVALID_REQUEST
/// and NETWORK_ERROR, so comparing against either class matches the same string.
/// </summary>
public static class ArrangeShipmentError
{
    public const string INVALID_REQUEST = "INVALID_REQUEST";
    public const string TOO_MANY_ORDERS = "TOO_MANY_ORDERS";
    public const string MARKETPLACE_NOT_SUPPORTED = "MARKETPLACE_NOT_SUPPORTED";
    public const string INVALID_HANDOVER_METHOD = "INVALID_HANDOVER_METHOD";
    public const string SUBSCRIPTION_REQUIRED = "SUBSCRIPTION_REQUIRED";
    public const string CONNECTOR_NOT_FOUND = "CONNECTOR_NOT_FOUND";
    public const string ORDER_NOT_FOUND = "ORDER_NOT_FOUND";
    public const string ORDER_NOT_READY = "ORDER_NOT_READY";
    public const string ORDER_CANCELLED = "ORDER_CANCELLED";
    public const string ORDER_STATUS_NOT_ARRANGEABLE = "ORDER_STATUS_NOT_ARRANGEABLE";
    public const string SELF_SHIPMENT_NOT_SUPPORTED = "SELF_SHIPMENT_NOT_SUPPORTED";
    public const string INFO_REQUIRED = "INFO_REQUIRED";
    public const string HANDOVER_METHOD_NOT_AVAILABLE = "HANDOVER_METHOD_NOT_AVAILABLE";
    public const string INVALID_PICKUP_CHOICE = "INVALID_PICKUP_CHOICE";
    public const string ORDER_NEEDS_SPLIT = "ORDER_NEEDS_SPLIT";
    public const string ADDRESS_OR_PARCEL_PROBLEM = "ADDRESS_OR_PARCEL_PROBLEM";
    public const string NO_SHIPPING_SERVICE = "NO_SHIPPING_SERVICE";
    public const string MISSING_FULFILLMENT_PERMISSION = "MISSING_FULFILLMENT_PERMISSION";
    public const string MARKETPLACE_ERROR = "MARKETPLACE_ERROR";
    public const string NETWORK_ERROR = "NETWORK_ERROR";
}
