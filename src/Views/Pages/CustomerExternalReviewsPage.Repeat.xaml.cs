using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class CustomerExternalReviewsPage : UserControl, INavigatablePage<MerchantOrder>, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly CustomerExternalReviewsPageVM _viewModel;

    public bool ShowHeader => true;
    public string HeaderTitle => "Nhận xét khách từ cộng đồng";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    public CustomerExternalReviewsPage(IMerchantReviewService reviewService)
    {
        InitializeComponent();

        // One view model per page instance; every navigation reuses it.
        _viewModel = new CustomerExternalReviewsPageVM(reviewService);
        DataContext = _viewModel;
    }

    public void OnNavigatedTo(MerchantOrder parameter)
    {
        // Each navigation passes its order straight to Load on the reused view model.
        _viewModel.Load(parameter);
    }
}
