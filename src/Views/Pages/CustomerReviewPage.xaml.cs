using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class CustomerReviewPage : System.Windows.Controls.UserControl, INavigatablePage<MerchantOrder>, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly CustomerReviewPageVM _viewModel;

    public bool ShowHeader => true;
    public string HeaderTitle => "Nhận xét khách hàng";
    public System.Windows.UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    /// <summary>
    /// A null navigation service is allowed and passed as is to the view model.
    /// </summary>
    public CustomerReviewPage(IMerchantReviewService reviewService, IPageNavigationService navigationService = null)
    {
        InitializeComponent();
        _viewModel = new CustomerReviewPageVM(reviewService, navigationService);
        // The view model raises this event to scroll the page down to the reviews section.
        _viewModel.ScrollToReviewsRequested += () => MainScrollViewer.ScrollToEnd();
        DataContext = _viewModel;
    }

    public void OnNavigatedTo(MerchantOrder parameter)
    {
        _viewModel.Load(parameter);
    }
}
