/*
 * Drives the dashboard's status switches, update banner, partner connection labels and tab
 * navigation inside DashboardViewModel. Sound, in-store sound and printer switches read stored
 * settings into bound properties. A guard flag lets the change handler ignore updates the code
 * makes itself. CheckAndShowDeviceApproval chooses among device approval, the external viewer page
 * and the normal tabs. The normal path builds the background tab pages once, starts one-shot
 * delayed reloads, then calls Navigate. Tab pages and their view models are created lazily through
 * the GetOrCreate methods and then reused. The IsExternalViewer flag stops navigation and
 * background work once the viewer page is shown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Ralvelia.Models;
using System.Windows;
using System.Windows.Controls;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;

namespace Ralvelia.ViewModels;

public partial class DashboardViewModel : ObservableObject
{
    /// <summary>
    /// Moves the dashboard to tab 0 and passes the order to the TaiQuan view model for editing.
    /// </summary>
    private async Task OpenTaiQuanTabAndEditOrderAsync(MerchantOrder order)
    {
        // Orders with no id are ignored silently, with no dialog.
        if (order == null || string.IsNullOrEmpty(order.orderId))
        {
            return;
        }

        // With the feature off there is no TaiQuan tab to edit in, so the user gets a warning and
        // nothing changes.
        if (!FeatureFlags.AllowDonHangTaiQuan)
        {
            await MaterialDialogHelper.ShowWarningAsync("Bạn cần bật tính năng Đơn hàng Tại quán để sửa đơn.", "Thông báo");
            return;
        }

        SelectedTabIndex = 0;

        // The view model only exists once the page has been built, so it is built here if the tab
        // has never been opened.
        if (_taiQuanPageVM == null)
        {
            GetOrCreateTaiQuanPage();
        }

        // Checked again because GetOrCreateTaiQuanPage is the only place that assigns
        // _taiQuanPageVM.
        if (_taiQuanPageVM != null)
        {
            await _taiQuanPageVM.RequestEditOrderAsync(order);
        }
    }

    private void LoadPrinterOptionStatus()
    {
        // Any cached value other than "printer_on" leaves the switch off.
        CurrentPrinterOption = Helper.GetPrinterOptionCached();
        // The flag makes HandlePrinterOptionOnChanged return early, so loading the stored value
        // does not open a confirmation.
        _isUpdatingPrinterOptionState = true;
        PrinterOptionOn = CurrentPrinterOption == "printer_on";
        _isUpdatingPrinterOptionState = false;
    }

    private async Task LoadSoundOptionStatusAsync()
    {
        try
        {
            // Any failure here leaves the sound properties at their current values.
            var compositeOption = await _audioService.GetSoundOptionAsync();
            // Any value other than the long option, including null or an unknown string, is
            // treated as the short option.
            var normalized = compositeOption == LONG_SOUND_NOTIFICATION ? LONG_SOUND_NOTIFICATION : SHORT_SOUND_NOTIFICATION;
            CurrentSoundOption = normalized;
            // The flag stops HandleSoundOptionLongOnChangedAsync from saving the value that was
            // just loaded.
            _isUpdatingSoundOptionState = true;
            SoundOptionLongOn = normalized == LONG_SOUND_NOTIFICATION;
            _isUpdatingSoundOptionState = false;
        }
        catch (System.Exception ex)
        {
        }
    }

    /// <summary>
    /// Runs when the long-sound switch changes and saves the choice through the audio service.
    /// </summary>
    private async Task HandleSoundOptionLongOnChangedAsync(bool value)
    {
        // Set while the code itself is writing SoundOptionLongOn, so those writes are not saved
        // back.
        if (_isUpdatingSoundOptionState)
        {
            return;
        }

        var previousOption = CurrentSoundOption;
        var newOption = value ? LONG_SOUND_NOTIFICATION : SHORT_SOUND_NOTIFICATION;
        // Skips the save when the switch already matches the stored option.
        if (newOption == previousOption)
        {
            return;
        }

        try
        {
            // The field is updated before the await so the UI shows the new option while the save
            // runs.
            CurrentSoundOption = newOption;
            await _audioService.SetSoundOptionAsync(newOption);
        }
        catch (System.Exception ex)
        {
            // If the save fails, the field and the switch both return to the previous option. The
            // guard flag stops this rollback from starting another save.
            CurrentSoundOption = previousOption;
            _isUpdatingSoundOptionState = true;
            SoundOptionLongOn = previousOption == LONG_SOUND_NOTIFICATION;
            _isUpdatingSoundOptionState = false;
        }
    }

    /// <summary>
    /// Writes the backing field directly and raises both notifications itself.
    /// CurrentInStoreSoundStatus is refreshed together with the switch.
    /// </summary>
    private async Task LoadInStoreSoundStatusAsync()
    {
        try
        {
            var enabled = await _audioService.GetInStoreSoundEnabledAsync();
            _isUpdatingInStoreSoundState = true;
            _inStoreSoundEnabled = enabled;
            OnPropertyChanged(nameof(InStoreSoundEnabled));
            OnPropertyChanged(nameof(CurrentInStoreSoundStatus));
            _isUpdatingInStoreSoundState = false;
        }
        catch (System.Exception ex)
        {
        }
    }

    /// <summary>
    /// Saves the in-store sound switch. A failure flips the switch back.
    /// </summary>
    private async Task HandleInStoreSoundEnabledChangedAsync(bool value)
    {
        if (_isUpdatingInStoreSoundState)
        {
            return;
        }

        // The old value is taken as the opposite of the new one, which assumes every call follows
        // a real toggle.
        var previous = !value;
        try
        {
            await _audioService.SetInStoreSoundEnabledAsync(value);
        }
        catch (System.Exception ex)
        {
            // The rollback writes the backing field under the guard flag, so it does not call the
            // service again.
            _isUpdatingInStoreSoundState = true;
            _inStoreSoundEnabled = previous;
            OnPropertyChanged(nameof(InStoreSoundEnabled));
            OnPropertyChanged(nameof(CurrentInStoreSoundStatus));
            _isUpdatingInStoreSoundState = false;
        }
    }

    /// <summary>
    /// A change of the printer switch is not saved here. It only asks for confirmation through
    /// OpenPrinterOptionConfirm.
    /// </summary>
    private void HandlePrinterOptionOnChanged(bool value)
    {
        if (_isUpdatingPrinterOptionState)
        {
            return;
        }

        var newOption = value ? "printer_on" : "printer_off";
        // Returns early when the switch already agrees with the current option.
        if (newOption == CurrentPrinterOption)
        {
            return;
        }

        OpenPrinterOptionConfirm(newOption);
        // After the request, the switch is set back to whatever CurrentPrinterOption holds. If
        // that value has not changed by this point, the switch returns to its old position.
        _isUpdatingPrinterOptionState = true;
        PrinterOptionOn = CurrentPrinterOption == "printer_on";
        _isUpdatingPrinterOptionState = false;
    }

    /// <summary>
    /// If StartupManager throws, IsAutoStartupEnabled keeps its previous value.
    /// </summary>
    private void LoadAutoStartupStatus()
    {
        try
        {
            IsAutoStartupEnabled = Services.StartupManager.IsStartupEnabled();
        }
        catch (System.Exception ex)
        {
        }
    }

    /// <summary>
    /// Copies display fields from the global user state. Nothing changes when no user is loaded.
    /// </summary>
    private void LoadUserInfo()
    {
        var user = GlobalCurrentUserState.Instance.User;
        if (user != null)
        {
            // The first non-null name wins. If all three are null, a fixed Vietnamese placeholder
            // is used.
            StoreName          = user.Name ?? user.RestoDisplayName ?? user.NameOnlineStore ?? "Tên cửa hàng";
            UserEmail          = user.Email ?? "email@example.com";
            MyReferralCode     = user.MyReferralCode ?? string.Empty;
            StaffName          = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            // The staff role string is turned into a display label when it names a
            // MerchantRoleName member.
            string rawRole     = GlobalCurrentUserState.Instance.StaffRole;
            // When parsing fails, including when rawRole is null, the raw string is shown, or a
            // placeholder if it is null.
            if (Enum.TryParse<MerchantRoleName>(rawRole, out var roleEnum))
                UserRole = MerchantRoleLabelMap.Labels[roleEnum];
            else
                UserRole = rawRole ?? "Chưa xác định";
        }
    }

    private void LoadAppVersion()
    {
        try
        {
            // Get version from assembly
            var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            AppVersion = $"v{version?.Major}.{version?.Minor}.{version?.Build}";
        }
        catch
        {
            // Used when reading the assembly version throws.
            AppVersion = "v1.0.0";
        }
    }

    /// <summary>
    /// Stores the result in _pendingUpdate, which ApplyUpdateAsync later reads. A null result
    /// leaves HasUpdate unchanged.
    /// </summary>
    private async Task CheckForUpdateAsync()
    {
        _pendingUpdate = await _updateAppService.CheckForUpdateAsync();
        if (_pendingUpdate != null)
        {
            NewVersion = _pendingUpdate.TargetFullRelease.Version.ToString();
            HasUpdate  = true;
        }
    }

    /// <summary>
    /// Downloads and applies the pending update and reports progress into DownloadProgress.
    /// </summary>
    [RelayCommand]
    private async Task ApplyUpdateAsync()
    {
        // Does nothing when no update is pending or a download is already running, so repeated
        // clicks do not start a second download.
        if (_pendingUpdate == null || IsDownloading) return;

        // The banner is hidden and the progress bar is reset before the download begins.
        IsDownloading       = true;
        HasUpdate           = false;
        DownloadProgress    = 0;

        try
        {
            // The callback writes every reported progress value straight into the bound
            // DownloadProgress property.
            await _updateAppService.DownloadAndApplyAsync(
                _pendingUpdate,
                progress => DownloadProgress = progress);
        }
        catch (System.Exception ex)
        {
            // A failed download restores the banner so the user can try again.
            IsDownloading = false;
            HasUpdate     = true;
        }
    }

    [RelayCommand]
    private void DismissUpdate() => HasUpdate = false;

    /// <summary>
    /// Refreshes the text, color and icon of all seven partner labels from the global user state.
    /// </summary>
    private void UpdateAllPartnerConnectionStatuses()
    {
        UpdateGrabFoodConnectionStatus();
        UpdateShopeeFoodConnectionStatus();
        UpdateDeliveryKConnectionStatus();
        UpdateBeFoodConnectionStatus();
        UpdateXanhNgonConnectionStatus();
        UpdateShopeeConnectionStatus();
        UpdateTiktokShopConnectionStatus();
    }

    /// <summary>
    /// Each partner method below reads its own connection map from the global user state and
    /// unpacks the shared helper's tuple into its three bound properties.
    /// </summary>
    private void UpdateGrabFoodConnectionStatus()
    {
        var connections                                = GlobalCurrentUserState.Instance.Grab_connected;
        (GrabFoodConnectionText, GrabFoodConnectionColor, GrabFoodConnectionIcon) = GetPartnerConnectionStatus(connections, "GrabFood");
    }

    private void UpdateShopeeFoodConnectionStatus()
    {
        var connections                                       = GlobalCurrentUserState.Instance.Spf_connected;
        (ShopeeFoodConnectionText, ShopeeFoodConnectionColor, ShopeeFoodConnectionIcon) = GetPartnerConnectionStatus(connections, "ShopeeFood");
    }

    private void UpdateDeliveryKConnectionStatus()
    {
        var connections                                       = GlobalCurrentUserState.Instance.Kdelivery_connected;
        (DeliveryKConnectionText, DeliveryKConnectionColor, DeliveryKConnectionIcon) = GetPartnerConnectionStatus(connections, "Delivery K");
    }

    private void UpdateBeFoodConnectionStatus()
    {
        var connections                                  = GlobalCurrentUserState.Instance.Befood_connected;
        (BeFoodConnectionText, BeFoodConnectionColor, BeFoodConnectionIcon) = GetPartnerConnectionStatus(connections, "BeFood");
    }

    private void UpdateXanhNgonConnectionStatus()
    {
        var connections                                     = GlobalCurrentUserState.Instance.Xanh_connected;
        (XanhNgonConnectionText, XanhNgonConnectionColor, XanhNgonConnectionIcon) = GetPartnerConnectionStatus(connections, "Xanh Ngon");
    }

    private void UpdateShopeeConnectionStatus()
    {
        var connections = GlobalCurrentUserState.Instance.Shopee_connected;
        (ShopeeConnectionText, ShopeeConnectionColor, ShopeeConnectionIcon) = GetPartnerConnectionStatus(connections, "Shopee");
    }

    private void UpdateTiktokShopConnectionStatus()
    {
        var connections = GlobalCurrentUserState.Instance.Tiktok_connected;
        (TiktokShopConnectionText, TiktokShopConnectionColor, TiktokShopConnectionIcon) = GetPartnerConnectionStatus(connections, "TikTok Shop");
    }

    /// <summary>
    /// Centralized method to check partner connection status with consistent "connected if ≥1 connected" logic
    /// </summary>
    /// <param name="connections">Dictionary of connection states (restaurant IDs to connection status)</param>
    /// <param name="partnerName">Display name of the partner service</param>
    /// <returns>Tuple containing (connectionText, connectionColor, connectionIcon)</returns>
    private (string text, string color, string icon) GetPartnerConnectionStatus(Dictionary<string, bool>? connections, string partnerName)
    {
        // A null map and an empty map both show as not connected.
        if (connections == null || connections.Count == 0)
        {
            return ($"{partnerName} (chưa kết nối)", "#D32F2F", "LanDisconnect");
        }

        // For example, {a: true, b: false, c: true} gives connectedCount 2 and totalCount 3.
        var connectedCount = connections.Count(c => c.Value);
        var totalCount = connections.Count;

        // With that map the label reads "<partner> (đã kết nối) (2/3)" in green with LanConnect. A
        // map where every value is false falls to the red branch.
        if (connectedCount > 0)
        {
            return ($"{partnerName} (đã kết nối) ({connectedCount}/{totalCount})", "#209225", "LanConnect");
        }
        else
        {
            return ($"{partnerName} (chưa kết nối)", "#D32F2F", "LanDisconnect");
        }
    }


    // ==========================================
    // HANDLE TAB RE-TAP
    // ==========================================

    public void HandleTabReTap(int tabIndex)
    {
        // Tab 0 is Tai Quan - re-tap to toggle Order/Menu
        if (tabIndex == 0 && _taiQuanPageVM != null)
        {
            _taiQuanPageVM.ToggleTaiQuanLeftTabOnReTap();
        }
    }

    /// <summary>
    /// Tab 0 is the TaiQuan tab. When its feature is off, a selection of 0 is moved to tab 1.
    /// </summary>
    private void EnsureValidSelectedTabIndex()
    {
        if (!FeatureFlags.AllowDonHangTaiQuan && SelectedTabIndex == 0)
        {
            SelectedTabIndex = 1;
        }
    }

    /// <summary>
    /// Chooses what the dashboard shows after startup. The checks run in a fixed order: device
    /// authorization first, then external viewer access, then the normal tabs.
    /// </summary>
    private void CheckAndShowDeviceApproval()
    {
        // An unapproved device sees only the approval page with no tabs or menu, and normal tab
        // setup is skipped.
        if (RequiresAuthorization)
        {
            var deviceApprovalPage = new Ralvelia.Views.Pages.DeviceApprovalPage(_navigation);
            _navPage.NavigateTo(deviceApprovalPage);

            ShowBottomTab = false;
            ShowHeader = true;
            ShowBackButton = false;
            ShowMenuButton = false;
            CanGoBack = false;
            HeaderTitle = "Yêu cầu phê duyệt thiết bị";
            return;
        }

        // External viewers get a separate page. The background tabs are not built and the reloads
        // are not started.
        if (CheckIsExternalViewer())
        {
            ShowExternalViewerPage();
            return;
        }

        ShowMenuButton = true;

        // The tab pages are built before the reload, so the reload has view models to act on.
        EnsureBackgroundMainTabsInitialized();
        TriggerInitialBackgroundReload();

        // The current tab is opened last, after its page already exists.
        Navigate(SelectedTabIndex);
    }

    /// <summary>
    /// Returns true only when the merchant-role flag is exactly true and the permission list
    /// contains the name of EXTERNAL_SEE_TAI_QUAN_DON_BEP. A null flag or an empty list gives
    /// false.
    /// </summary>
    private static bool CheckIsExternalViewer()
    {
        var userState = GlobalCurrentUserState.Instance;
        if (userState.IsTurnOnMerchantRole != true) return false;
        var perms = userState.Permissions;
        if (perms == null || perms.Count == 0) return false;
        return perms.Contains(
            MerchantRolePermission.EXTERNAL_SEE_TAI_QUAN_DON_BEP.ToString());
    }

    /// <summary>
    /// Replaces the dashboard content with the external viewer page and hides all chrome.
    /// </summary>
    private void ShowExternalViewerPage()
    {
        // Repeat calls return here once the page has been shown.
        if (IsExternalViewer && _externalViewerPageShown) return;

        _externalViewerPageShown = true;
        // Setting IsExternalViewer also makes Navigate, EnsureBackgroundMainTabsInitialized and
        // both background reload triggers return early from now on.
        IsExternalViewer = true;

        StopBackgroundPolling();

        var externalViewerPage = new Ralvelia.Views.Pages.ExternalViewerPage(
            App.ServiceProvider?.GetRequiredService<Ralvelia.Services.IDineInService>(),
            _navigation);
        // NavigateReplace is used here rather than NavigateTo, which Navigate uses.
        _navPage.NavigateReplace(externalViewerPage, null);

        ShowBottomTab = false;
        ShowHeader = false;
        ShowBackButton = false;
        ShowMenuButton = false;
        CanGoBack = false;
    }

    /// <summary>
    /// Builds the tab pages that work in the background even before the user opens them.
    /// </summary>
    private void EnsureBackgroundMainTabsInitialized()
    {
        if (IsExternalViewer) return;

        GetOrCreateDonHangMoiPage();
        GetOrCreateDonHangTuongLaiPage();
        // The TaiQuan page is built only when its feature flag is on.
        if (FeatureFlags.AllowDonHangTaiQuan)
        {
            GetOrCreateTaiQuanPage();
        }
    }

    /// <summary>
    /// Runs the first data load once for the life of this view model.
    /// </summary>
    private void TriggerInitialBackgroundReload()
    {
        // The flag is set before any work starts, so a second call returns here even while the
        // first reload is still running.
        if (_hasTriggeredInitialBackgroundReload) return;
        if (IsExternalViewer) return;
        _hasTriggeredInitialBackgroundReload = true;

        // The future-orders list is refreshed right away, and again about 1.5 seconds later.
        _donHangTuongLaiPageVM?.RefreshOrdersCommand.Execute(null);
        TriggerTaiQuanBackgroundReload();

        // The wait runs on a pool thread. The second refresh is sent back to the UI dispatcher
        // because the command updates bound state.
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500).ConfigureAwait(false);
            global::System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                _donHangTuongLaiPageVM?.RefreshOrdersCommand.Execute(null);
            });
        });

        // Not awaited. The badge count loads on its own schedule.
        _ = RefreshThongBaoBadgeFromNotificationsAsync();
    }

    /// <summary>
    /// Waits about 2.8 seconds, counts unread notifications and writes the count to the shared
    /// badge state on the UI thread. Any failure leaves the badge unchanged.
    /// </summary>
    private async Task RefreshThongBaoBadgeFromNotificationsAsync()
    {
        try
        {
            await Task.Delay(2800);
            var notificationService = App.ServiceProvider?.GetRequiredService<INotificationService>();
            if (notificationService == null)
            {
                return;
            }

            // Passes a page size of 50 and a cap of 25 pages to the service.
            var unread = await notificationService
                .CountUnreadNotificationsAsync(pageSize: 50, maxPages: 25)
                .ConfigureAwait(false);

            // After ConfigureAwait(false) the code may be on a pool thread, so the shared count is
            // set through the dispatcher.
            await global::System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                CountOrderState.Instance.ThongBaoChuaDocCount = unread;
            });
        }
        catch (System.Exception ex)
        {
        }
    }

    /// <summary>
    /// Starts the TaiQuan data load once. It is skipped when the feature is off or the user is an
    /// external viewer.
    /// </summary>
    private void TriggerTaiQuanBackgroundReload()
    {
        if (_hasTriggeredTaiQuanBackgroundReload) return;
        if (!FeatureFlags.AllowDonHangTaiQuan) return;
        if (IsExternalViewer) return;
        _hasTriggeredTaiQuanBackgroundReload = true;

        // The returned task is not awaited, so this method returns before the load finishes.
        _taiQuanPageVM?.LoadDataAsync();

        // Pending transcription jobs are loaded about 2 seconds later on a pool thread.
        _ = Task.Run(async () =>
        {
            await Task.Delay(2000).ConfigureAwait(false);
            await LoadPendingTranscriptionJobsForAppRestartAsync().ConfigureAwait(false);
        });
    }

    // ==========================================
    // NAVIGATION
    // ==========================================

    private void Navigate(int index)
    {
        // Tab navigation is disabled for external viewers, whose page was already set by
        // ShowExternalViewerPage.
        if (IsExternalViewer) return;

        UserControl? page = null;

        // Maps indexes 0 to 5 to tab pages. Any other index leaves page null, and nothing happens.
        switch (index)
        {
            case 0:
                page = GetOrCreateTaiQuanPage();
                // Opening tab 0 always switches its left panel to "menuTab".
                _taiQuanPageVM?.SwitchLeftTabCommand.Execute("menuTab");
                break;
            case 1:
                page = GetOrCreateDonHangMoiPage();
                break;
            case 2:
                page = GetOrCreateDonHangTuongLaiPage();
                break;
            case 3:
                page = GetOrCreateLichSuPage();
                break;
            case 4:
                page = GetOrCreateVanHanhPage();
                break;
            case 5:
                page = GetOrCreateThongBaoPage();
                break;
        }

        if (page != null)
        {
            // Switching tabs clears the drawer history, so back navigation does not return to
            // pages opened from another tab.
            _drawerNavigationStack.Clear();
            _currentTabPage = page;
            _navPage.NavigateTo(page);
            // The header and bottom bar follow the page shown inside the tab container, not the
            // container itself.
            var currentPage = GetCurrentNavigationPage(page);
            UpdateHeaderConfiguration(currentPage);
            UpdateBottomTabConfiguration(currentPage);
        }
    }

    /// <summary>
    /// Builds the TaiQuan page and its view model on first use and returns the cached page after
    /// that.
    /// </summary>
    private UserControl GetOrCreateTaiQuanPage()
    {
        if (_taiQuanPage == null)
        {
            // Throws when App.ServiceProvider is null, so a page is never cached without a service
            // provider.
            var taiquanPage = App.ServiceProvider?.GetRequiredService<TaiQuanPage>() ?? throw new InvalidOperationException("Cannot resolve TaiQuanPage from DI container.");
            _taiQuanPage                        = taiquanPage;
            taiquanPage.PageNavigated          += OnTabPageNavigated;
            var dineInService                   = App.ServiceProvider?.GetRequiredService<IDineInService>();
            var orderService                    = App.ServiceProvider?.GetRequiredService<IOrderService>();
            var printerService                  = App.ServiceProvider?.GetRequiredService<IPrinterService>();
            var labelPrinterService             = App.ServiceProvider?.GetRequiredService<ILabelPrinterService>();
            var audioService                    = App.ServiceProvider?.GetRequiredService<IAudioService>();
            var printingRequestService          = App.ServiceProvider?.GetRequiredService<IFirebasePrintingRequestService>();
            // The view model gets the page's own PageNavigationService, so navigation inside the
            // tab stays inside that page.
            _taiQuanPageVM = new TaiQuanPageVM(dineInService, taiquanPage.PageNavigationService, orderService, printerService, labelPrinterService, audioService, printingRequestService);
            taiquanPage.InitializeWithViewModel(_taiQuanPageVM);
        }
        return _taiQuanPage;
    }

    /// <summary>
    /// Asks a known tab container for its current inner page. It falls back to the container when
    /// the answer is null or the type is not one of the six containers.
    /// </summary>
    private UserControl GetCurrentNavigationPage(UserControl containerPage)
    {
        if (containerPage is DonHangMoiPage donHangMoiPage)
        {
            return donHangMoiPage.GetCurrentPage() ?? containerPage;
        }
        if (containerPage is DonHangTuongLaiPage donHangTuongLaiPage)
        {
            return donHangTuongLaiPage.GetCurrentPage() ?? containerPage;
        }
        if (containerPage is LichSuPage lichSuPage)
        {
            return lichSuPage.GetCurrentPage() ?? containerPage;
        }
        if (containerPage is ThongBaoPage thongBaoPage)
        {
            return thongBaoPage.GetCurrentPage() ?? containerPage;
        }
        if (containerPage is VanHanhPage vanHanhPage)
        {
            return vanHanhPage.GetCurrentPage() ?? containerPage;
        }
        if (containerPage is TaiQuanPage taiQuanPage)
        {
            return taiQuanPage.GetCurrentPage() ?? containerPage;
        }
        return containerPage;
    }

    /// <summary>
    /// The page is cached in _donHangMoiPage and only rebuilt when that field is null.
    /// </summary>
    private UserControl GetOrCreateDonHangMoiPage()
    {
        if (_donHangMoiPage == null)
        {
            // A leftover view model without a page has its polling stopped before
            // CreateDonHangMoiPage makes a replacement, so two view models never poll at once.
            if (_donHangMoiPageVM != null)
            {
                _donHangMoiPageVM.StopPolling();
                _donHangMoiPageVM = null;
            }
            _donHangMoiPage = CreateDonHangMoiPage();
        }
        return _donHangMoiPage;
    }

    private UserControl GetOrCreateDonHangTuongLaiPage()
    {
        if (_donHangTuongLaiPage == null)
        {
            _donHangTuongLaiPage = CreateDonHangTuongLaiPage();
        }
        return _donHangTuongLaiPage;
    }

    private UserControl GetOrCreateLichSuPage()
    {
        if (_lichSuPage == null)
        {
            _lichSuPage = CreateLichSuPage();
        }
        return _lichSuPage;
    }

    private UserControl GetOrCreateThongBaoPage()
    {
        if (_thongBaoPage == null)
        {
            _thongBaoPage = CreateThongBaoPage();
        }
        return _thongBaoPage;
    }

    private UserControl GetOrCreateVanHanhPage()
    {
        if (_vanHanhPage == null)
        {
            _vanHanhPage = CreateVanHanhPage();
        }
        return _vanHanhPage;
    }

    /// <summary>
    /// Resolves the page from DI, subscribes to its navigation event, builds its view model and
    /// stores the view model in _donHangMoiPageVM.
    /// </summary>
    private DonHangMoiPage CreateDonHangMoiPage()
    {
        var donHangMoiPage = App.ServiceProvider?.GetRequiredService<DonHangMoiPage>();
        donHangMoiPage.PageNavigated += OnTabPageNavigated;
        var orderService           = App.ServiceProvider?.GetRequiredService<IOrderService>();
        var printerService         = App.ServiceProvider?.GetRequiredService<IPrinterService>();
        var labelPrinterService    = App.ServiceProvider?.GetRequiredService<ILabelPrinterService>();
        var audioService           = App.ServiceProvider?.GetRequiredService<IAudioService>();
        var settingsService        = App.ServiceProvider?.GetRequiredService<ISettingsService>();
        // IDineInService is resolved with GetService, so it may be null here. The other services
        // use GetRequiredService.
        var dineInService          = App.ServiceProvider?.GetService<IDineInService>();
        var spfCancellationService = App.ServiceProvider?.GetRequiredService<IFirebaseSpfCancellationService>();
        var sfCancellationService  = App.ServiceProvider?.GetRequiredService<IFirebaseShopeeCancellationService>();
        var tiktokCancellationService = App.ServiceProvider?.GetRequiredService<IFirebaseTiktokCancellationService>();
        // StopBackgroundPolling is passed in as a callback, so this view model can stop the
        // dashboard's background polling.
        var viewModel = new DonHangMoiPageVM(_navigation, donHangMoiPage.PageNavigationService, orderService, printerService, labelPrinterService, audioService, settingsService, spfCancellationService, sfCancellationService, tiktokCancellationService, dineInService, StopBackgroundPolling);
        _donHangMoiPageVM = viewModel;
        donHangMoiPage.InitializeWithViewModel(viewModel);
        return donHangMoiPage;
    }

    /// <summary>
    /// Builds the future-orders page and its view model. The view model is stored in
    /// _donHangTuongLaiPageVM, which the background reloads use.
    /// </summary>
    private DonHangTuongLaiPage CreateDonHangTuongLaiPage()
    {
        var donHangTuongLaiPage = App.ServiceProvider?.GetRequiredService<DonHangTuongLaiPage>();
        // The page's navigation event is routed to OnTabPageNavigated, the same handler the other
        // tab pages use.
        if (donHangTuongLaiPage != null)
            donHangTuongLaiPage.PageNavigated += OnTabPageNavigated;
        var orderService  = App.ServiceProvider?.GetRequiredService<IOrderService>();
        var settingsService = App.ServiceProvider?.GetRequiredService<ISettingsService>();
        var dineInService   = App.ServiceProvider?.GetService<IDineInService>();
        var viewModel = new DonHangTuongLaiPageVM(donHangTuongLaiPage!.PageNavigationService, orderService, settingsService, dineInService);
        _donHangTuongLaiPageVM = viewModel;
        donHangTuongLaiPage.InitializeWithViewModel(viewModel);
        return donHangTuongLaiPage;
    }
}
