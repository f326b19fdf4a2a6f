/*
 * Holds one shared set of boolean feature flags as observable properties, so bound views refresh
 * when a flag changes; all flags start false because no initializer or constructor sets them.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Ralvelia.State
{
    public partial class FeatureState : ObservableObject
    {
        public static FeatureState Instance { get; } = new FeatureState();

        [ObservableProperty]
        private bool allowDonHangTaiQuan;

        [ObservableProperty]
        private bool allowWebsiteFeature;

        [ObservableProperty]
        private bool allowCrmFeature;

        [ObservableProperty]
        private bool allowInventoryFeature;

        [ObservableProperty]
        private bool allowXanhNgonFeature;

        [ObservableProperty]
        private bool allowShopeeFeature;

        [ObservableProperty]
        private bool allowTiktokShopFeature;
    }
}
