using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class CustomerReviewPage : UserControl, INavigatablePage<MerchantOrder>, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly CustomerReviewPageVM _viewModel;

    public bool ShowHeader => true;
    public string HeaderTitle => "Nhận xét khách hàng";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    public CustomerReviewPage(IMerchantReviewService reviewService, IPageNavigationService navigationService = null!)
    {
        InitializeComponent();

        _viewModel = new CustomerReviewPageVM(reviewService, navigationService);
        // The view model only raises the request, and the page carries it out by scrolling
        // MainScrollViewer to its end.
        _viewModel.ScrollToReviewsRequested += () => MainScrollViewer.ScrollToEnd();
        DataContext = _viewModel;
    }

    public void OnNavigatedTo(MerchantOrder parameter)
    {
        // Each navigation loads its order into the same view model instead of creating a new one.
        _viewModel.Load(parameter);
    }
}
