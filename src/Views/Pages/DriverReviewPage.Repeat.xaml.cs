/*
 * Driver review page for one order: it creates its own view model and loads the order passed in on
 * navigation.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages
{
    public partial class DriverReviewPage : UserControl, INavigatablePage<MerchantOrder>, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        private readonly DriverReviewPageVM _viewModel;

        public bool ShowHeader => true;
        public string HeaderTitle => "Nhận xét tài xế";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        public DriverReviewPage(IMerchantReviewService reviewService, IPageNavigationService? navigationService = null)
        {
            InitializeComponent();
            // The navigation service is optional and defaults to null; it is handed to the view
            // model unchanged.
            _viewModel = new DriverReviewPageVM(reviewService, navigationService);
            // The view model requests scrolling through this event, and the handler scrolls
            // MainScrollViewer to its end.
            _viewModel.ScrollToReviewsRequested += () => MainScrollViewer.ScrollToEnd();
            DataContext = _viewModel;
        }

        public void OnNavigatedTo(MerchantOrder? parameter)
        {
            _viewModel.Load(parameter);
        }
    }
}
