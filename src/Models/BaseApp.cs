/*
 * Enums for TaiQuan host modes and for the kinds of CRM reward.
 */
namespace Ralvelia.Models
{
    public enum TaiQuanHostMode
    {
        FullTablet,
        SubAccountOrderList,
        SubAccountBep
    }

    public enum CrmRewardType
    {
        DISCOUNT,
        FREE_DISH_PROGRAM
    }
}
