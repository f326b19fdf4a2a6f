/*
 * A hub page that creates its view model from the CRM and navigation services and makes it the
 * DataContext. On each navigation to the page it asks the view model to refresh the credit.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels.Crm;

namespace Ralvelia.Views.Pages.Crm;

/// <summary>
/// Chăm sóc khách hàng – khu vực riêng.
/// </summary>
public partial class CrmHubPage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Chăm sóc khách hàng";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    private readonly CrmHubPageVM _viewModel;

    public CrmHubPage(IPageNavigationService navigationService, ICrmManagementService crmService)
    {
        InitializeComponent();

        _viewModel = new CrmHubPageVM(crmService, navigationService);
        DataContext = _viewModel;
    }

    public void OnNavigatedTo(object? parameter)
    {
        // The call is not awaited, so OnNavigatedTo does not wait on it.
        _viewModel.RefreshCreditAsync();
    }
}
