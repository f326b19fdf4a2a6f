/*
 * Document type and page size strings for shipping documents, one set per marketplace, with each
 * value equal to its name.
 */
namespace Ralvelia.Models.ShippingDocuments;

public static class ShopeeShippingDocumentType
{
    public const string THERMAL_AIR_WAYBILL = "THERMAL_AIR_WAYBILL";
    public const string NORMAL_AIR_WAYBILL = "NORMAL_AIR_WAYBILL";
    public const string THERMAL_JOB_AIR_WAYBILL = "THERMAL_JOB_AIR_WAYBILL";
    public const string NORMAL_JOB_AIR_WAYBILL = "NORMAL_JOB_AIR_WAYBILL";
}

/// <summary>
/// SHIPPING_LABEL_AND_PACKING_SLIP is a single value of its own, not a combination of the other two
/// strings.
/// </summary>
public static class TiktokDocumentType
{
    public const string SHIPPING_LABEL = "SHIPPING_LABEL";
    public const string PACKING_SLIP = "PACKING_SLIP";
    public const string SHIPPING_LABEL_AND_PACKING_SLIP = "SHIPPING_LABEL_AND_PACKING_SLIP";
}

public static class TiktokDocumentSize
{
    public const string A6 = "A6";
    public const string A5 = "A5";
}
