/*
 * Each method overwrites one boolean flag on the shared FeatureState.Instance object with the
 * value it is given. Nothing is checked or combined, so the latest call for a flag decides what
 * every reader of FeatureState sees.
 */
using Ralvelia.State;

namespace Ralvelia.Actions
{
    /// <summary>
    /// The class holds no state of its own; all flags live on the FeatureState singleton, so these
    /// setters may be called in any order.
    /// </summary>
    public static class FeatureActions
    {
        public static void SetAllowDonHangTaiQuan(bool allowDonHangTaiQuan)
        {
            FeatureState.Instance.AllowDonHangTaiQuan = allowDonHangTaiQuan;
        }

        public static void SetAllowWebsiteFeature(bool allowWebsiteFeature)
        {
            FeatureState.Instance.AllowWebsiteFeature = allowWebsiteFeature;
        }

        public static void SetAllowCrmFeature(bool allowCrmFeature)
        {
            FeatureState.Instance.AllowCrmFeature = allowCrmFeature;
        }

        public static void SetAllowInventoryFeature(bool allowInventoryFeature)
        {
            FeatureState.Instance.AllowInventoryFeature = allowInventoryFeature;
        }

        public static void SetAllowXanhNgonFeature(bool allowXanhNgonFeature)
        {
            FeatureState.Instance.AllowXanhNgonFeature = allowXanhNgonFeature;
        }

        public static void SetAllowShopeeFeature(bool allowShopeeFeature)
        {
            FeatureState.Instance.AllowShopeeFeature = allowShopeeFeature;
        }

        public static void SetAllowTiktokShopFeature(bool allowTiktokShopFeature)
        {
            FeatureState.Instance.AllowTiktokShopFeature = allowTiktokShopFeature;
        }
    }
}
