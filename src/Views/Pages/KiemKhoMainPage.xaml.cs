/*
 * Hosts a page with a header and back button but no bottom tab, whose view-model loads inventory
 * data and runs an automatic slide. Initialize must come first, and until then every lifecycle
 * handler returns without effect. The slide starts when the control loads or is navigated to, and
 * stops when it unloads.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class KiemKhoMainPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig, INavigatablePage
{
    private readonly IInventoryService _inventoryService;
    private KiemKhoMainPageVM? _viewModel;

    // IComponentHeaderConfig
    public bool ShowHeader => true;
    public string HeaderTitle => "Kiểm kho";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;

    // IComponentBottomTabConfig
    public bool ShowBottomTab => false;

    public KiemKhoMainPage(IInventoryService inventoryService)
    {
        InitializeComponent();
        _inventoryService = inventoryService;
    }

    public void Initialize(IPageNavigationService nav)
    {
        _viewModel = new KiemKhoMainPageVM(_inventoryService, nav);
        DataContext = _viewModel;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        _viewModel?.StartAutoSlide();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _viewModel?.StopAutoSlide();
    }

    public void OnNavigatedTo()
    {
        if (_viewModel == null) return;
        // The returned task is not awaited, so the slide starts while loading is still running.
        _viewModel.LoadAsync();
        _viewModel.StartAutoSlide();
    }

    /// <summary>
    /// Ignores the parameter and behaves the same as the overload without parameters.
    /// </summary>
    public void OnNavigatedTo(object? parameter)
    {
        if (_viewModel == null) return;
        _viewModel.LoadAsync();
        _viewModel.StartAutoSlide();
    }
}
