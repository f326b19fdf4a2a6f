using Ralvelia.Navigation;
using Ralvelia.ViewModels.DrawerViewModels;
using System;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views.Pages.DrawerViews;

/// <summary>
/// Trang kết nối TikTok Shop: QR ủy quyền + polling, như trang Shopee.
/// </summary>
public partial class TiktokShopSettingsPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private readonly TiktokShopSettingsVM _viewModel;
    private Window? _hostWindow;
    public bool ShowHeader => true;
    public string? HeaderTitle => "Kết nối TikTok Shop";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => true;
    public bool CanGoBack => true;
    public bool ShowBottomTab => false;

    public TiktokShopSettingsPage(TiktokShopSettingsVM viewModel)
    {
        InitializeComponent();
        _viewModel = viewModel;
        DataContext = viewModel;

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Subscribed on Loaded, not in the constructor, so re-showing the page after Unloaded
        // re-attaches everything.
        _viewModel.ScrollToGuideSectionRequested += OnScrollToGuideSectionRequested;
        // The host window is cached so the same instance is unsubscribed later, even after the
        // page leaves the visual tree.
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow != null)
        {
            // Window activation is forwarded so the view model can react when the user returns
            // from an outside browser.
            _hostWindow.Activated += OnHostWindowActivated;
        }

        await _viewModel.InitializeAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        _viewModel.ScrollToGuideSectionRequested -= OnScrollToGuideSectionRequested;
        if (_hostWindow != null)
        {
            _hostWindow.Activated -= OnHostWindowActivated;
            _hostWindow = null;
        }

        // Cleanup runs on every unload, and InitializeAsync runs again on the next load.
        _viewModel.Cleanup();
    }

    private void OnHostWindowActivated(object? sender, EventArgs e)
    {
        _viewModel.OnAppActivated();
    }

    private void OnScrollToGuideSectionRequested()
    {
        Dispatcher.BeginInvoke(new Action(ScrollGuideIntoView), System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void ScrollGuideIntoView()
    {
        MainScrollViewer?.UpdateLayout();
        // Null-conditional because the scroll is queued and the page may already be torn down.
        GuideSectionBorder?.BringIntoView();
    }
}
