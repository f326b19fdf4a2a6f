using System;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.Animations;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Pages;

/// <summary>
/// Interaction logic for DonHangMoiPage.xaml
/// Container page for order list and detail navigation.
/// </summary>
public partial class DonHangMoiPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    // IComponentHeaderConfig implementation - Header configuration
    public bool ShowHeader => true;
    public string HeaderTitle => "Đơn Hàng Mới";
    public bool ShowBottomTab => true; // Hiển thị tab ở dưới
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => false; // Page chính, không có nút back
    /// <summary>
    /// Reports back navigation from the inner navigation stack, while ShowBackButton stays false
    /// for this main page.
    /// </summary>
    public bool CanGoBack => PageNavigationService?.CanGoBack == true;
    
    /// <summary>
    /// The page navigation service for this container.
    /// </summary>
    public IPageNavigationService PageNavigationService { get; private set; } = null!;
    
    /// <summary>
    /// Event raised when navigation occurs within this page.
    /// </summary>
    public event EventHandler<UserControl>? PageNavigated;
    
    public DonHangMoiPage(
        DependencyInjection.NaviPageServiceFactory naviPageServiceFactory)
    {
        InitializeComponent();
        
        // Create per-page navigation service
        PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
        
        // Set default transition
        PageNavigationService.SetDefaultTransition(
            TransitionType.FadeSlideLeft, // Forward: swipe from right to left
            TransitionType.FadeSlideRight // Backward: swipe from left to right
        );
        
        // Forward navigation events
        PageNavigationService.Navigated += (sender, page) =>
        {
            // Inner navigations are re-raised with this container as sender so outside listeners
            // can react to the page now shown inside it.
            PageNavigated?.Invoke(this, page);
        };
    }
    
    /// <summary>
    /// Initialize with a DonHangMoiPageVM and navigate to list.
    /// </summary>
    public void InitializeWithViewModel(DonHangMoiPageVM viewModel)
    {
        // The list page comes from the DI container; its DataContext is set before navigation so
        // its bindings and Loaded handler see the view model.
        var listPage = App.ServiceProvider.GetRequiredService<DonHangMoiListPage>();
        listPage.DataContext = viewModel;
        PageNavigationService.NavigateTo(listPage, null);
    }

    /// <summary>
    /// Get the current page within this navigation container.
    /// </summary>
    public UserControl? GetCurrentPage()
    {
        // Returns null when the host is empty or holds content that is not a UserControl.
        return NavigationHost?.Content as UserControl;
    }
}
