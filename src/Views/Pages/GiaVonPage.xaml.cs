/*
 * Configures a page that shows the shared header with a back button and also the bottom tab, and
 * waits to build its view-model. The host calls Initialize with a page navigation service first.
 * OnNavigatedTo then loads the data, and does nothing if Initialize has not run.
 */
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels.PageViewModels;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages;

public partial class GiaVonPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly IInventoryService _inventoryService;
    /// <summary>
    /// Stays null until Initialize runs, so DataContext is not set before then.
    /// </summary>
    private GiaVonPageVM? _viewModel;

    // IComponentHeaderConfig
    public bool ShowHeader => true;
    public string HeaderTitle => "Quản lý giá vốn";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;

    // IComponentBottomTabConfig
    public bool ShowBottomTab => true;

    public GiaVonPage(IInventoryService inventoryService)
    {
        InitializeComponent();
        _inventoryService = inventoryService;
    }

    public void Initialize(IPageNavigationService navPageService)
    {
        _viewModel = new GiaVonPageVM(_inventoryService, navPageService);
        DataContext = _viewModel;
    }

    public async void OnNavigatedTo()
    {
        if (_viewModel != null)
            await _viewModel.LoadAsync();
    }
}
