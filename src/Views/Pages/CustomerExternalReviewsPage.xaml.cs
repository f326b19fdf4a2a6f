using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages;

public partial class CustomerExternalReviewsPage : System.Windows.Controls.UserControl, INavigatablePage<MerchantOrder>, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly CustomerExternalReviewsPageVM _viewModel;

    public bool ShowHeader => true;
    public string HeaderTitle => "Nhận xét khách từ cộng đồng";
    public System.Windows.UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    /// <summary>
    /// The view model is built once here, so each navigation reloads into the same instance.
    /// </summary>
    public CustomerExternalReviewsPage(IMerchantReviewService reviewService)
    {
        InitializeComponent();
        _viewModel = new CustomerExternalReviewsPageVM(reviewService);
        DataContext = _viewModel;
    }

    /// <summary>
    /// The order is passed straight through with no null check here.
    /// </summary>
    public void OnNavigatedTo(MerchantOrder parameter)
    {
        _viewModel.Load(parameter);
    }
}
