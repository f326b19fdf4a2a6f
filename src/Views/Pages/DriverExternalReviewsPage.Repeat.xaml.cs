/*
 * Page showing community reviews of a driver for an order, with a back button and no bottom tab.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    public partial class DriverExternalReviewsPage : UserControl, INavigatablePage<MerchantOrder>, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly DriverExternalReviewsPageVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Nhận xét tài xế từ cộng đồng";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public DriverExternalReviewsPage(IMerchantReviewService reviewService)
        {
            InitializeComponent();
            // The page builds its own view model from the injected review service and binds to it
            // through DataContext.
            _viewModel = new DriverExternalReviewsPageVM(reviewService);
            DataContext = _viewModel;
        }

        public void OnNavigatedTo(MerchantOrder? parameter)
        {
            // Each navigation passes the order straight to the view model's Load; the parameter is
            // nullable here, so null can reach it.
            _viewModel.Load(parameter);
        }
    }
}
