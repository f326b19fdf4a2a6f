/*
 * Hosts a report whose view model is shared by the page body and a SalesReportHeaderToolbar shown
 * in the header, so both bind to one instance.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;
using Ralvelia.Views.Components;

namespace Ralvelia.Views.Pages.DrawerViews
{
    public partial class BaoCaoDoanhThuPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        public bool ShowHeader => true;
        public string HeaderTitle => "Báo cáo doanh thu";
        public UIElement? CustomHeaderContent { get; }
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public BaoCaoDoanhThuPage(BaoCaoDoanhThuVM viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;

            // Built once per page instance, and the get-only property keeps this same toolbar.
            CustomHeaderContent = new SalesReportHeaderToolbar
            {
                DataContext = viewModel
            };
        }
    }
}
