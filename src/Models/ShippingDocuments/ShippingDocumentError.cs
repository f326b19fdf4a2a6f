/*
 * Error codes for shipping-document requests, held as string constants whose values equal their
 * names.
 */
namespace Ralvelia.Models.ShippingDocuments;

public static class ShippingDocumentError
{
    public const string INVALID_REQUEST = "INVALID_REQUEST";
    public const string TOO_MANY_ORDERS = "TOO_MANY_ORDERS";
    public const string MARKETPLACE_NOT_SUPPORTED = "MARKETPLACE_NOT_SUPPORTED";
    public const string SUBSCRIPTION_REQUIRED = "SUBSCRIPTION_REQUIRED";
    public const string CONNECTOR_NOT_FOUND = "CONNECTOR_NOT_FOUND";
    public const string ORDER_NOT_FOUND = "ORDER_NOT_FOUND";
    /// <summary>
    /// The codes above this one match ArrangeShipmentError text exactly, so shared handling can
    /// compare against either class's constants.
    /// </summary>
    public const string ORDER_STATUS_NOT_PRINTABLE = "ORDER_STATUS_NOT_PRINTABLE";
    public const string ORDER_NOT_ARRANGED = "ORDER_NOT_ARRANGED";
    public const string INVALID_DOCUMENT_TYPE = "INVALID_DOCUMENT_TYPE";
    public const string DOCUMENT_NOT_READY = "DOCUMENT_NOT_READY";
    public const string DOCUMENT_GENERATION_FAILED = "DOCUMENT_GENERATION_FAILED";
    public const string MISSING_FULFILLMENT_PERMISSION = "MISSING_FULFILLMENT_PERMISSION";
    public const string MARKETPLACE_ERROR = "MARKETPLACE_ERROR";
    /// <summary>
    /// PDF_INVALID has no counterpart in ArrangeShipmentError.
    /// </summary>
    public const string PDF_INVALID = "PDF_INVALID";
    public const string NETWORK_ERROR = "NETWORK_ERROR";
}
