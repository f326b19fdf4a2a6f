/*
 * Hosts the Tại Quán screen as a shell around an inner NavigationHost and switches that host
 * between two inner pages according to the bound TaiQuanPageVM's HostMode. InitializeWithViewModel
 * subscribes to the VM's PropertyChanged and applies the current mode at once, and later HostMode
 * changes run the same mapping again. FullTablet and SubAccountBep both show TaiQuanMainPage, and
 * SubAccountOrderList shows TaiQuanSubAccountListPage. Each inner page is handed the VM before it
 * is navigated to. Inner Navigated events are raised again as PageNavigated, with the shell as
 * sender.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Animations;
using Ralvelia.DependencyInjection;
using Ralvelia.Models;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.ViewModels;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.ViewModels.Windows;
using Ralvelia.Views.Dialogs;
using Ralvelia.Views.PopUps;
using Ralvelia.Views.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Toolkit.Uwp.Notifications;

namespace Ralvelia.Views.Pages;

public partial class TaiQuanPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
{
    private TaiQuanPageVM? _boundTaiQuanVm;
    /// <summary>
    /// Holds the last mode applied to the host. It is null until the first ApplyHostModeNavigation,
    /// so that first call never hits the early return.
    /// </summary>
    private TaiQuanHostMode? _currentHostMode;
    /// <summary>
    /// Each inner page is resolved from App.ServiceProvider the first time its mode is used and
    /// then kept, so switching modes back and forth reuses the same instance.
    /// </summary>
    private TaiQuanMainPage? _cachedMainPage;
    private TaiQuanSubAccountListPage? _cachedListPage;

    public bool ShowHeader => true;
    public string? HeaderTitle => "Tại Quán";
    public UIElement? CustomHeaderContent => null;
    public bool ShowBackButton => false;
    public bool CanGoBack => PageNavigationService?.CanGoBack ?? false;
    public bool ShowBottomTab => true;
    public IPageNavigationService? PageNavigationService { get; private set; }

    public event EventHandler<UserControl>? PageNavigated;

    public TaiQuanPage(NaviPageServiceFactory naviPageServiceFactory)
    {
        InitializeComponent();
        PageNavigationService = naviPageServiceFactory.CreateForHost(NavigationHost);
        PageNavigationService.SetDefaultTransition(TransitionType.FadeSlideLeft, TransitionType.FadeSlideRight);
        PageNavigationService.Navigated += (sender, page) => PageNavigated?.Invoke(this, page);
    }

    /// <summary>
    /// Khởi tạo trang với ViewModel. Lắng nghe đổi <see cref="TaiQuanPageVM.HostMode"/> để swap NavigationHost.
    /// </summary>
    public void InitializeWithViewModel(TaiQuanPageVM viewModel)
    {
        // The old handler is detached before the new one is attached, so passing the same VM again
        // still leaves a single handler, and a previous VM's HostMode changes no longer drive
        // navigation.
        if (_boundTaiQuanVm is not null)
        {
            _boundTaiQuanVm.PropertyChanged -= BoundTaiQuanVmOnPropertyChanged;
        }

        _boundTaiQuanVm = viewModel;
        viewModel.PropertyChanged += BoundTaiQuanVmOnPropertyChanged;
        ApplyHostModeNavigation(viewModel);
    }

    private void BoundTaiQuanVmOnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TaiQuanPageVM.HostMode))
        {
            return;
        }

        if (sender is TaiQuanPageVM vm)
        {
            ApplyHostModeNavigation(vm);
        }
    }

    private void ApplyHostModeNavigation(TaiQuanPageVM viewModel)
    {
        var mode = viewModel.HostMode;
        // If the mode matches the last one applied, the method returns early, so a repeated
        // HostMode notification does not navigate again to the page already shown.
        if (_currentHostMode == mode)
        {
            return;
        }

        // The mode is recorded before the switch, so a value outside the three cases is stored but
        // leaves the host unchanged.
        _currentHostMode = mode;

        switch (mode)
        {
            case TaiQuanHostMode.FullTablet:
            case TaiQuanHostMode.SubAccountBep:
                _cachedMainPage ??= App.ServiceProvider.GetRequiredService<TaiQuanMainPage>();
                _cachedMainPage.InitializeWithViewModel(viewModel);
                PageNavigationService!.NavigateTo(_cachedMainPage);
                break;
            case TaiQuanHostMode.SubAccountOrderList:
                _cachedListPage ??= App.ServiceProvider.GetRequiredService<TaiQuanSubAccountListPage>();
                _cachedListPage.InitializeWithViewModel(viewModel);
                PageNavigationService!.NavigateTo(_cachedListPage);
                break;
        }
    }

    public UserControl? GetCurrentPage()
    {
        return NavigationHost?.Content as UserControl;
    }
}
