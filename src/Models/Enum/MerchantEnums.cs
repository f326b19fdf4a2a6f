/*
 * Enums for merchant orders, dish edits, devices, roles and permissions, printers, payments and
 * location selection. Most carry JsonStringEnumConverter, so System.Text.Json reads and writes
 * them by member name, and renaming a member changes its wire value. MerchantOrderSource instead
 * names TolerantMerchantOrderSourceConverter as its converter. OtherPaymentSubOption and
 * SelectLocationType carry no converter attribute, so they use whatever the serializer options
 * supply, or the default numeric form.
 */
using System.Text.Json.Serialization;
using Ralvelia.Models.Inventory;

namespace Ralvelia.Models.Enum;

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum DishEditState
{
    ITEM_ADDED,
    ITEM_EDITED,
    ITEM_DELETED
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MerchantDeviceStatus
{
    PENDING,
    APPROVED,
    DECLINED
}

[JsonConverter(typeof(TolerantMerchantOrderSourceConverter))]
public enum MerchantOrderSource
{
    GRAB,
    SPF,
    KDLRY,
    BAEMIN,
    GOJEK,
    BEFOOD,
    COMMON,
    RESTO,
    WEBSITE,
    XANH,
    SHOPEE,
    TIKTOK
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MerchantOrderStatus
{
    MOI,
    SAN_SANG,
    DA_HUY,
    DANG_GIAO,
    HOAN_THANH
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MerchantRoleName
{
    ADMIN,
    MANAGER,
    KITCHEN,
    CASHIER,
    WAITER,
    EXTERNAL_VIEWER,
    CALCULATOR_AND_HRM
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MerchantRolePermission
{
    MANAGE_DON_TAI_QUAN,
    MANAGE_DON_ONLINE,
    MANAGE_DON_TUONG_LAI,
    MANAGE_LICH_SU_DON,
    QUAN_LY_ADMIN_CODE,
    SEE_ORDER_PRICE_DETAILS,
    SEE_ORDER_CUSTOMER_DETAILS,
    SEE_ORDER_DRIVER_DETAILS,
    SHOW_DOANH_THU_IN_LICH_SU,
    CAU_HINH_MENU_TAI_QUAN,
    BAO_CAO_BAN_HANG,
    QUAN_LY_THONG_TIN,
    SEE_TAI_QUAN_LIST_ORDERS,
    SEE_TAI_QUAN_DON_BEP,
    EXTERNAL_SEE_TAI_QUAN_DON_BEP,
    EXTERNAL_SEE_DON_BEP_CONFIRM_ORDER_BEFORE_COOK,
    BLOCK_REDUCE_DISH_TAI_QUAN,
    ALLOW_CHANGE_ORDER_TIME_TAI_QUAN,
    BLOCK_CANCEL_ORDER_TAI_QUAN,
    BLOCK_ADD_DISCOUNT_ORDER_TAI_QUAN,
    BLOCK_ADD_DISCOUNT_MANUAL_ORDER_TAI_QUAN,
    HRM_ALLOW_EMPLOYEE_ACTIONS,
    INVENTORY_ALLOW_MANAGE_ON_APP,
    HRM_SKIP_PASSCODE_EMPLOYEE_VERIFICATION,
    HIDE_REVENUE_TAI_QUAN_LICH_SU_AND_SHIFT,
    INVENTORY_HIDE_KIEM_KHO_PHIEU_NHAP_HANG_ON_APP,
    HIDE_UPDATE_PAYMENT_METHOD_ON_APP,
    CRM_MANAGE_CUSTOMERS_ANALYSIS_ON_APP,
    ALLOW_CANCEL_COMPLETED_RESTO_ORDER_ON_APP,
    ALLOW_CHANGE_PAYMENT_METHOD_RESTO_ORDER_ON_APP
}

/// <summary>
/// With no converter attribute, the default JSON form is the numeric value, which follows
/// declaration order, so inserting or reordering members shifts the numbers already sent or stored.
/// </summary>
public enum OtherPaymentSubOption
{
    /// <summary>
    /// The four members match, word for word, RestoPaymentMethod's MOMO, CARD_SCANNING,
    /// GRAB_VOUCHER and PAY_LATER, but the two are distinct enum types.
    /// </summary>
    Momo,
    CardScanning,
    GrabVoucher,
    PayLater
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrintStatus
{
    DA_IN,
    CHUA_IN
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrinterLabelType
{
    /// <summary>
    /// USB_XPRINTER also appears in PrinterType, but the two enums are separate types, so a value
    /// of one is not a value of the other.
    /// </summary>
    ETHERNET_XPRINTER,
    BLUETOOTH_XPRINTER,
    USB_XPRINTER,
    OTHER_PRINTER
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PrinterType
{
    EPSON_PRINTER,
    XPRINTER,
    BLUETOOH_PRINTER,
    BLUETOOH_EPSON,
    POS_BUILT_IN_PRINTER,
    A4_PRINTER,
    USB_XPRINTER,
    POS_IMIN_BUILT_IN_PRINTER,
    POS_LCPRINTER_BUILT_IN_PRINTER
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RestoPaymentMethod
{
    VNPAY,
    ZALOPAY,
    CASH,
    TRANSFER,
    MOMO,
    CARD_SCANNING,
    PAY_LATER,
    GRAB_VOUCHER,
    MULTIPLE_METHOD
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RestoPaymentType
{
    RESTO_CASH,
    RESTO_CARD
}

/// <summary>
/// Like OtherPaymentSubOption, this enum has no converter attribute, so the same ordering rule
/// applies to its numeric JSON form.
/// </summary>
public enum SelectLocationType
{
    PICKUP,
    DROPOFF
}
