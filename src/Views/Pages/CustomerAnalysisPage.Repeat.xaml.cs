/*
 * Code-behind for a page that builds its view model in the constructor and gets its input later
 * through OnNavigatedTo. The order service is resolved from App.ServiceProvider. The phone number
 * carried by the navigation parameter is passed to LoadCustomerAnalysis, and a null parameter
 * leaves the view model unloaded.
 */
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Microsoft.Extensions.DependencyInjection;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages;

public partial class CustomerAnalysisPage : UserControl, INavigatablePage<CustomerAnalysisNavigationParameter>, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly CustomerAnalysisPageVM _viewModel;

    public bool ShowHeader { get; } = true;
    public string HeaderTitle { get; } = "Phân Tích Khách Hàng";
    public UIElement? CustomHeaderContent { get; } = null;
    public bool ShowBackButton { get; } = true;
    public bool CanGoBack { get; } = true;
    public bool ShowBottomTab { get; set; }

    /// <summary>
    /// Constructor - DI services
    /// </summary>
    public CustomerAnalysisPage(IPageNavigationService navigationService = null)
    {
        InitializeComponent();
        // If App.ServiceProvider is null, the conditional access yields null, and the view model
        // receives a null order service.
        _viewModel = new CustomerAnalysisPageVM(App.ServiceProvider?.GetRequiredService<IOrderService>(), navigationService);
        DataContext = _viewModel;
    }

    public void OnNavigatedTo(CustomerAnalysisNavigationParameter parameter)
    {
        if (parameter != null)
        {
            _viewModel.LoadCustomerAnalysis(parameter.PhoneCustomer);
        }
    }
}
