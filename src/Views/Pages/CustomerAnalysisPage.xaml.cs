using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.ViewModels;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class CustomerAnalysisPage : UserControl, INavigatablePage<CustomerAnalysisNavigationParameter>, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly CustomerAnalysisPageVM _viewModel;

    public bool ShowHeader => true;
    public string HeaderTitle => "Phân Tích Khách Hàng";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    /// <summary>
    /// Settable, unlike on the other pages, so the host decides whether the bottom tab shows. It is
    /// false until set.
    /// </summary>
    public bool ShowBottomTab { get; set; }

    /// <summary>
    /// The order service is taken from App.ServiceProvider instead of the constructor, and
    /// navigationService defaults to null.
    /// </summary>
    public CustomerAnalysisPage(IPageNavigationService navigationService = null!)
    {
        InitializeComponent();
        var orderService = App.ServiceProvider?.GetRequiredService<IOrderService>()!;
        _viewModel = new CustomerAnalysisPageVM(orderService, navigationService!);
        DataContext = _viewModel;
    }

    public void OnNavigatedTo(CustomerAnalysisNavigationParameter parameter)
    {
        // A null parameter leaves the previous analysis in place.
        if (parameter != null)
        {
            _viewModel.LoadCustomerAnalysis(parameter.PhoneCustomer);
        }
    }
}
