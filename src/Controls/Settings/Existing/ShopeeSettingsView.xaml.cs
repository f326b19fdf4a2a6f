/*
 * Code-behind for a user control that, once initialized with a ShopeeSettingsVM as DataContext,
 * loads that view model and scrolls the user-guide heading into view when it asks.
 */
using System.Windows.Controls;
using Ralvelia.ViewModels.DrawerViewModels;

namespace Ralvelia.Controls.Settings.Existing
{
    public partial class ShopeeSettingsView : UserControl
    {
        public ShopeeSettingsView()
        {
            InitializeComponent();
        }

        protected override async void OnInitialized(System.EventArgs e)
        {
            base.OnInitialized(e);
            // Any other DataContext, or none yet, skips both loading and the scroll subscription.
            if (DataContext is ShopeeSettingsVM vm) {
                await vm.InitializeAsync();
                vm.ScrollToGuideSectionRequested += OnScrollToGuideSectionRequested;
            }
        }

        private void OnScrollToGuideSectionRequested()
        {
            UserGuideHeadingTextBlock.BringIntoView();
        }
    }
}
