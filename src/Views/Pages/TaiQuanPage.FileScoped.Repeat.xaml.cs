/*
 * Hosts a nested navigation area whose child page is chosen from the bound view model's HostMode.
 * The constructor builds a navigation service tied to NavigationHost and re-raises its Navigated
 * event as PageNavigated, with this page as the sender. InitializeWithViewModel subscribes to
 * PropertyChanged, and ApplyHostModeNavigation navigates only when HostMode differs from the last
 * mode applied. Each mode group reuses one cached child page.
 */
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.PageViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.Views.Pages;

/// <summary>
/// TaiQuanPage - Trang POS Tại Quán
/// </summary>
public partial class TaiQuanPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    /// <summary>
    /// The view model currently subscribed to, kept so a later InitializeWithViewModel call can
    /// unsubscribe from it.
    /// </summary>
    private TaiQuanPageVM? _boundTaiQuanVm;
    /// <summary>
    /// The last HostMode applied. It is null until the first apply, so the first call always
    /// navigates.
    /// </summary>
    private TaiQuanHostMode? _currentHostMode;
    /// <summary>
    /// Resolved from the service provider the first time it is needed, then reused for both
    /// FullTablet and SubAccountBep.
    /// </summary>
    private TaiQuanMainPage? _cachedMainPage;
    private TaiQuanSubAccountListPage? _cachedListPage;

    public bool ShowHeader => true;
    public string HeaderTitle => "Tại Quán";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => false;
    /// <summary>
    /// Follows the nested navigation stack, and is false while the service is unset.
    /// </summary>
    public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
    public bool ShowBottomTab => true;
    public IPageNavigationService PageNavigationService { get; private set; } = null!;

    public event EventHandler<UserControl>? PageNavigated;

    public TaiQuanPage(NaviPageServiceFactory naviPageServiceFactory)
    {
        InitializeComponent();
        PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
        PageNavigationService.SetDefaultTransition(
            TransitionType.FadeSlideLeft,
            TransitionType.FadeSlideRight
        );
        PageNavigationService.Navigated += (sender, page) => PageNavigated?.Invoke(this, page);
    }

    public void InitializeWithViewModel(TaiQuanPageVM viewModel)
    {
        // Detaching the previous view model stops its HostMode changes from driving navigation
        // after a swap.
        if (_boundTaiQuanVm != null)
            _boundTaiQuanVm.PropertyChanged -= BoundTaiQuanVmOnPropertyChanged;

        _boundTaiQuanVm = viewModel;
        viewModel.PropertyChanged += BoundTaiQuanVmOnPropertyChanged;
        ApplyHostModeNavigation(viewModel);
    }

    private void BoundTaiQuanVmOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TaiQuanPageVM.HostMode))
            return;

        if (sender is TaiQuanPageVM vm)
            ApplyHostModeNavigation(vm);
    }

    private void ApplyHostModeNavigation(TaiQuanPageVM viewModel)
    {
        var mode = viewModel.HostMode;
        // Repeated HostMode notifications with the same value do nothing. Going from FullTablet to
        // SubAccountBep still re-initializes and navigates to the same cached page, because the
        // two values differ.
        if (_currentHostMode == mode)
            return;

        _currentHostMode = mode;

        // The mode is recorded before this switch, so a value with no case here leaves the host
        // showing its current page.
        switch (mode)
        {
            case TaiQuanHostMode.FullTablet:
            case TaiQuanHostMode.SubAccountBep:
                _cachedMainPage ??= App.ServiceProvider.GetRequiredService<TaiQuanMainPage>();
                _cachedMainPage.InitializeWithViewModel(viewModel);
                PageNavigationService.NavigateTo(_cachedMainPage);
                break;
            case TaiQuanHostMode.SubAccountOrderList:
                _cachedListPage ??= App.ServiceProvider.GetRequiredService<TaiQuanSubAccountListPage>();
                _cachedListPage.InitializeWithViewModel(viewModel);
                PageNavigationService.NavigateTo(_cachedListPage);
                break;
        }
    }

    /// <summary>
    /// Returns the nested host's current content, or null if that content is not a UserControl.
    /// </summary>
    public UserControl? GetCurrentPage() => NavigationHost?.Content as UserControl;
}
