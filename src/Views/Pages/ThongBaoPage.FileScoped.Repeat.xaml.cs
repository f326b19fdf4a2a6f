/*
 * Container with its own navigation service bound to NavigationHost, using fade-slide transitions
 * by default. Each Navigated event is re-raised as PageNavigated with this page as the sender.
 * InitializeWithViewModel resolves a list page, gives it the view model as DataContext and shows
 * it. It then starts the view model's InitializeAsync and returns without waiting for it.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages;

/// <summary>
/// ThongBaoPage - Container page cho chức năng Thông báo
/// </summary>
public partial class ThongBaoPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Thông báo";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => false;
    /// <summary>
    /// False until the constructor assigns the service.
    /// </summary>
    public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
    public bool ShowBottomTab => true;
    public IPageNavigationService PageNavigationService { get; private set; } = null!;

    public event EventHandler<UserControl>? PageNavigated;

    public ThongBaoPage(NaviPageServiceFactory naviPageServiceFactory)
    {
        InitializeComponent();
        PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
        PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);
        PageNavigationService.Navigated += (sender, page) => PageNavigated?.Invoke(this, page);
    }

    public void InitializeWithViewModel(ThongBaoPageVM viewModel)
    {
        // No page is cached here, unlike TaiQuanPage; every call resolves a list page from the
        // provider and navigates to it.
        var listPage = App.ServiceProvider.GetRequiredService<ThongBaoListPage>();
        listPage.DataContext = viewModel;
        PageNavigationService.NavigateTo(listPage);
        viewModel.InitializeAsync();
    }

    public UserControl? GetCurrentPage() => NavigationHost?.Content as UserControl;
}
