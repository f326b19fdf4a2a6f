/*
 * Declares staff role names and the permission flags a role can carry. Both are serialized by
 * System.Text.Json through JsonStringEnumMemberName, whose text here equals each member name.
 * Neither enum assigns numbers, so numeric values follow declaration order.
 */
using System;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Enum
{
    /// <summary>
    /// The blank line below does not matter: this converter attribute still applies to
    /// MerchantRoleName.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]

    public enum MerchantRoleName
    {
        /// <summary>
        /// Each attribute pins the JSON text, so renaming a member in code keeps the wire value
        /// unchanged as long as the attribute string stays the same.
        /// </summary>
        [JsonStringEnumMemberName("ADMIN")] ADMIN,

        [JsonStringEnumMemberName("MANAGER")] MANAGER,
        [JsonStringEnumMemberName("KITCHEN")] KITCHEN,
        [JsonStringEnumMemberName("CASHIER")] CASHIER,
        [JsonStringEnumMemberName("WAITER")] WAITER,
        [JsonStringEnumMemberName("EXTERNAL_VIEWER")] EXTERNAL_VIEWER,
        [JsonStringEnumMemberName("CALCULATOR_AND_HRM")] CALCULATOR_AND_HRM,
    }

    /// <summary>
    /// Inserting a member mid-list shifts every later numeric value, though the JSON strings stay
    /// the same.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MerchantRolePermission
    {
        // Resto
        [JsonStringEnumMemberName("MANAGE_DON_TAI_QUAN")] MANAGE_DON_TAI_QUAN,
        [JsonStringEnumMemberName("MANAGE_DON_ONLINE")] MANAGE_DON_ONLINE,
        [JsonStringEnumMemberName("MANAGE_DON_TUONG_LAI")] MANAGE_DON_TUONG_LAI,
        [JsonStringEnumMemberName("MANAGE_LICH_SU_DON")] MANAGE_LICH_SU_DON,

        [JsonStringEnumMemberName("QUAN_LY_ADMIN_CODE")] QUAN_LY_ADMIN_CODE,

        /// <summary>
        /// The SEE_ORDER_ entries split order detail visibility into price, customer and driver
        /// parts, each granted separately.
        /// </summary>
        [JsonStringEnumMemberName("SEE_ORDER_PRICE_DETAILS")] SEE_ORDER_PRICE_DETAILS,
        [JsonStringEnumMemberName("SEE_ORDER_CUSTOMER_DETAILS")] SEE_ORDER_CUSTOMER_DETAILS,
        [JsonStringEnumMemberName("SEE_ORDER_DRIVER_DETAILS")] SEE_ORDER_DRIVER_DETAILS,
        [JsonStringEnumMemberName("SHOW_DOANH_THU_IN_LICH_SU")] SHOW_DOANH_THU_IN_LICH_SU,

        [JsonStringEnumMemberName("CAU_HINH_MENU_TAI_QUAN")] CAU_HINH_MENU_TAI_QUAN,

        [JsonStringEnumMemberName("BAO_CAO_BAN_HANG")] BAO_CAO_BAN_HANG, // Hides report tab (doanh thu tab)

        // Merchant info
        [JsonStringEnumMemberName("QUAN_LY_THONG_TIN")] QUAN_LY_THONG_TIN,

        // Sub account params
        [JsonStringEnumMemberName("SEE_TAI_QUAN_LIST_ORDERS")] SEE_TAI_QUAN_LIST_ORDERS,
        [JsonStringEnumMemberName("SEE_TAI_QUAN_DON_BEP")] SEE_TAI_QUAN_DON_BEP,

        /// <summary>
        /// EXTERNAL_ entries relate to the EXTERNAL_VIEWER role name above only by naming; nothing
        /// in these enums links them.
        /// </summary>
        [JsonStringEnumMemberName("EXTERNAL_SEE_TAI_QUAN_DON_BEP")] EXTERNAL_SEE_TAI_QUAN_DON_BEP,// CLIENT SIDE ONLY CHECK

        [JsonStringEnumMemberName("EXTERNAL_SEE_DON_BEP_CONFIRM_ORDER_BEFORE_COOK")] EXTERNAL_SEE_DON_BEP_CONFIRM_ORDER_BEFORE_COOK,// CLIENT SIDE ONLY CHECK

        /// <summary>
        /// BLOCK_ entries name actions a role is held back from, while ALLOW_ and SEE_ entries name
        /// actions it is granted.
        /// </summary>
        [JsonStringEnumMemberName("BLOCK_REDUCE_DISH_TAI_QUAN")] BLOCK_REDUCE_DISH_TAI_QUAN, // if true, wait staffs can only add/edit order, not reduce order

        [JsonStringEnumMemberName("ALLOW_CHANGE_ORDER_TIME_TAI_QUAN")] ALLOW_CHANGE_ORDER_TIME_TAI_QUAN,
        [JsonStringEnumMemberName("BLOCK_CANCEL_ORDER_TAI_QUAN")] BLOCK_CANCEL_ORDER_TAI_QUAN, // tại quán only s
        [JsonStringEnumMemberName("BLOCK_ADD_DISCOUNT_ORDER_TAI_QUAN")] BLOCK_ADD_DISCOUNT_ORDER_TAI_QUAN, // tại quán only t

        [JsonStringEnumMemberName("BLOCK_ADD_DISCOUNT_MANUAL_ORDER_TAI_QUAN")] BLOCK_ADD_DISCOUNT_MANUAL_ORDER_TAI_QUAN, // tại quán only u

        // Hrm
        [JsonStringEnumMemberName("HRM_ALLOW_EMPLOYEE_ACTIONS")] HRM_ALLOW_EMPLOYEE_ACTIONS,


        // Inventory
        [JsonStringEnumMemberName("INVENTORY_ALLOW_MANAGE_ON_APP")] INVENTORY_ALLOW_MANAGE_ON_APP,

        /// <summary>
        /// Sits after the Inventory heading despite its HRM prefix; the grouping comments are
        /// layout only and do not affect values.
        /// </summary>
        [JsonStringEnumMemberName("HRM_SKIP_PASSCODE_EMPLOYEE_VERIFICATION")] HRM_SKIP_PASSCODE_EMPLOYEE_VERIFICATION,

        [JsonStringEnumMemberName("HIDE_REVENUE_TAI_QUAN_LICH_SU_AND_SHIFT")] HIDE_REVENUE_TAI_QUAN_LICH_SU_AND_SHIFT, // hide revenue in tai quan lich su don, and in shift

        [JsonStringEnumMemberName("INVENTORY_HIDE_KIEM_KHO_PHIEU_NHAP_HANG_ON_APP")] INVENTORY_HIDE_KIEM_KHO_PHIEU_NHAP_HANG_ON_APP,

        [JsonStringEnumMemberName("HIDE_UPDATE_PAYMENT_METHOD_ON_APP")] HIDE_UPDATE_PAYMENT_METHOD_ON_APP,// CLIENT SIDE ONLY CHECK

        [JsonStringEnumMemberName("CRM_MANAGE_CUSTOMERS_ANALYSIS_ON_APP")] CRM_MANAGE_CUSTOMERS_ANALYSIS_ON_APP,// CRM customers & analysis section

        [JsonStringEnumMemberName("ALLOW_CANCEL_COMPLETED_RESTO_ORDER_ON_APP")] ALLOW_CANCEL_COMPLETED_RESTO_ORDER_ON_APP,// CLIENT SIDE ONLY CHECK

        [JsonStringEnumMemberName("ALLOW_CHANGE_PAYMENT_METHOD_RESTO_ORDER_ON_APP")] ALLOW_CHANGE_PAYMENT_METHOD_RESTO_ORDER_ON_APP,// CLIENT SIDE ONLY CHECK

    }
}
