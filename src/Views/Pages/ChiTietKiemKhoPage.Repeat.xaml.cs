/*
 * Code-behind for a page with fixed header and bottom-tab settings that creates its view model in
 * Initialize rather than in the constructor. Initialize pairs the injected inventory service with
 * the navigation service, binds the new view model as DataContext and starts LoadAsync.
 */
using Ralvelia.Models.Inventory;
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

    public bool ShowHeader { get; } = true;
    public string HeaderTitle { get; } = "Chi tiết kiểm kho";
    public UIElement? CustomHeaderContent { get; } = null;
    public bool ShowBackButton { get; } = true;
    public bool CanGoBack { get; } = true;
    public bool ShowBottomTab { get; } = false;

    public ChiTietKiemKhoPage(IInventoryService inventoryService)
    {
        InitializeComponent();
        _inventoryService = inventoryService;
    }

    public void Initialize(IPageNavigationService nav)
    {
        _viewModel = new ChiTietKiemKhoPageVM(_inventoryService, nav);
        this.DataContext = _viewModel;
        // Called after DataContext is assigned, so the view is bound to this view model before its
        // load begins.
        _viewModel.LoadAsync();
    }
}
