/*
 * Container for VanHanhListPage with its own navigation service bound to NavigationHost and
 * fade-slide transitions by default. Each Navigated event is re-raised as PageNavigated with this
 * page as the sender, so listeners see the container rather than the service.
 * InitializeWithViewModel resolves the list page, gives it the view model as DataContext and
 * navigates to it.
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
/// VanHanhPage - Container page cho chức năng Vận hành
/// </summary>
public partial class VanHanhPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    public bool ShowHeader => true;
    public string HeaderTitle => "Vận hành";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => false;
    /// <summary>
    /// Reflects the nested navigation stack, and is false before the constructor assigns the
    /// service.
    /// </summary>
    public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
    public bool ShowBottomTab => true;
    public IPageNavigationService PageNavigationService { get; private set; } = null!;

    public event EventHandler<UserControl>? PageNavigated;

    public VanHanhPage(NaviPageServiceFactory naviPageServiceFactory)
    {
        InitializeComponent();
        PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
        PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);
        PageNavigationService.Navigated += (sender, page) => PageNavigated?.Invoke(this, page);
    }

    public void InitializeWithViewModel(VanHanhPageVM viewModel)
    {
        var listPage = App.ServiceProvider.GetRequiredService<VanHanhListPage>();
        // DataContext is set before NavigateTo, so the list page's bindings already resolve
        // against the view model when it appears.
        listPage.DataContext = viewModel;
        PageNavigationService.NavigateTo(listPage);
    }

    public UserControl? GetCurrentPage() => NavigationHost?.Content as UserControl;
}
