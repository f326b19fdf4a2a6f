/*
 * Hosts a report page whose view model backs both the page body and a SalesReportHeaderToolbar
 * placed in the header.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;
using Ralvelia.Views.Components;

namespace Ralvelia.Views.Pages.DrawerViews
{
    public partial class BaoCaoMonBanRaPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Báo cáo lượng món bán ra";
        public UIElement? CustomHeaderContent { get; }
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public BaoCaoMonBanRaPage(BaoCaoMonBanRaVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Same shared-view-model toolbar as header content, here with ShowCopyButton switched
            // on. It is created once and kept by the get-only property.
            CustomHeaderContent = new SalesReportHeaderToolbar
            {
                DataContext = viewModel,
                ShowCopyButton = true
            };
        }
    }
}
