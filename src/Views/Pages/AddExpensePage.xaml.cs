using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class AddExpensePage : UserControl, INavigatablePage, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly IDineInService _dineInService;
    private readonly IOrderService _orderService;
    private IPageNavigationService? _nav;

    public bool ShowHeader { get; } = true;
    public string HeaderTitle { get; } = "Thêm khoản chi";
    public UIElement? CustomHeaderContent { get; } = null;
    public bool ShowBackButton { get; } = true;
    public bool CanGoBack { get; } = true;
    public bool ShowBottomTab { get; } = true;

    public AddExpensePage(IDineInService dineInService, IOrderService orderService)
    {
        InitializeComponent();
        _dineInService = dineInService;
        _orderService = orderService;
        DataContext = null; // Đợi navigation payload
    }
    
    public void SetNavigationService(IPageNavigationService navigationService)
    {
        _nav = navigationService;
    }
    
    /// <summary>
    /// The view model is only built once a TaiQuanPageVM arrives; any other parameter leaves the
    /// page with no DataContext.
    /// </summary>
    public void OnNavigatedTo(object parameter)
    {
        // Without a navigation service no view model is created, so SetNavigationService must run
        // before this.
        if (_nav == null) return;
        
        if (parameter is TaiQuanPageVM taiQuanVM)
        {
            // LoadAsync is not awaited; the page shows right away and fills in as data loads.
            DataContext = new AddExpensePageVM(_dineInService, _orderService, _nav, taiQuanVM);
            (DataContext as AddExpensePageVM)?.LoadAsync();
        }
    }
}
