using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Services;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class AddExpensePage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly IDineInService _dineInService;
    private readonly IOrderService _orderService;
    private IPageNavigationService? _nav;

    public bool ShowHeader => true;
    public string HeaderTitle => "Thêm khoản chi";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => true;

    public AddExpensePage(IDineInService dineInService, IOrderService orderService)
    {
        InitializeComponent();

        _dineInService = dineInService;
        _orderService = orderService;
        // There is no view model until OnNavigatedTo, because it needs the navigation service and
        // the parent page's view model.
        DataContext = null;
    }

    public void SetNavigationService(IPageNavigationService navigationService)
    {
        _nav = navigationService;
    }

    public void OnNavigatedTo(object parameter)
    {
        // The view model is built only with a navigation service and a TaiQuanPageVM parameter.
        // Otherwise the current DataContext stays unchanged.
        if (_nav is null || parameter is not TaiQuanPageVM taiQuanVM) return;

        DataContext = new AddExpensePageVM(_dineInService, _orderService, _nav, taiQuanVM);
        (DataContext as AddExpensePageVM)?.LoadAsync();
    }
}
