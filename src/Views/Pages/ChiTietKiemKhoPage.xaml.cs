using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class ChiTietKiemKhoPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private ChiTietKiemKhoPageVM? _viewModel;
    private readonly IInventoryService _inventoryService;

    public bool ShowHeader => true;
    public string HeaderTitle => "Chi tiết kiểm kho";
    public UIElement CustomHeaderContent => null!;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    public ChiTietKiemKhoPage(IInventoryService inventoryService)
    {
        InitializeComponent();

        _inventoryService = inventoryService;
    }

    /// <summary>
    /// The caller sets this page up here. Each call builds a new view model and starts its load
    /// without waiting for it.
    /// </summary>
    public void Initialize(IPageNavigationService nav)
    {
        _viewModel = new ChiTietKiemKhoPageVM(_inventoryService, nav);
        DataContext = _viewModel;

        _viewModel.LoadAsync();
    }
}
