/*
 * Handles several dashboard jobs: drawer navigation to the printer settings pages, the way back to
 * the new-orders tab after a settings save, the printer-option confirm dialog, logout and stopping
 * background work. It also turns Firebase listener callbacks into bound UI state. Each
 * Update…ListenerState method starts its listener when the current user id is positive and stops
 * it otherwise. Callbacks move onto the WPF dispatcher before they touch properties. Service
 * requests are shown one at a time: new ones queue while a modal is open or closing, and a
 * DispatcherTimer delay separates one request from the next. The navigation methods share
 * _drawerNavigationStack, IsLeftDrawerOpen and SelectedTabIndex.
 */
using Ralvelia.Models;
using Ralvelia.ViewModels.DrawerViewModels;
using Ralvelia.Views;
using Ralvelia.Views.Pages.DrawerViews;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Web.WebView2.Core;
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using SystemThread = System.Threading.Thread;

#nullable disable
namespace Ralvelia.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// Subscribes a one-shot SaveCompleted handler when the data context is one of four
        /// settings view model types. Any other value, including null, attaches nothing. Each
        /// handler removes itself before navigating, so one attach produces at most one return to
        /// the new-orders tab.
        /// </summary>
        private void AttachSaveCompletedNavigateToRoot(object dataContext)
        {
            if (dataContext is PrinterSettingsVM psvm)
            {
                // The variable is declared as null first so the lambda can refer to itself when it
                // unsubscribes.
                EventHandler onPrinterSaveCompleted = null;
                onPrinterSaveCompleted = (s, e) =>
                {
                    psvm.SaveCompleted -= onPrinterSaveCompleted;
                    NavigateToSettingsRoot();
                };
                psvm.SaveCompleted += onPrinterSaveCompleted;
            }
            else if (dataContext is LabelPrinterSettingsVM lpvm)
            {
                EventHandler onLabelSaveCompleted = null;
                onLabelSaveCompleted = (s, e) =>
                {
                    lpvm.SaveCompleted -= onLabelSaveCompleted;
                    NavigateToSettingsRoot();
                };
                lpvm.SaveCompleted += onLabelSaveCompleted;
            }
            else if (dataContext is AdditionPrinterSettingsVM apsvm)
            {
                EventHandler onAdditionSaveCompleted = null;
                onAdditionSaveCompleted = (s, e) =>
                {
                    apsvm.SaveCompleted -= onAdditionSaveCompleted;
                    NavigateToSettingsRoot();
                };
                apsvm.SaveCompleted += onAdditionSaveCompleted;
            }
            else if (dataContext is AdditionPrinterLabelSettingsVM apslvm)
            {
                EventHandler onAdditionLabelSaveCompleted = null;
                onAdditionLabelSaveCompleted = (s, e) =>
                {
                    apslvm.SaveCompleted -= onAdditionLabelSaveCompleted;
                    NavigateToSettingsRoot();
                };
                apslvm.SaveCompleted += onAdditionLabelSaveCompleted;
            }
        }
        /// <summary>
        /// Returns from a drawer settings page to tab 1 and leaves the drawer navigation stack
        /// empty, so later back navigation does not return to the settings page.
        /// </summary>
        private void NavigateToSettingsRoot()
        {
            var page = GetOrCreateDonHangMoiPage();
            if (page is Ralvelia.Views.Pages.DonHangMoiPage donHangMoiPage &&
                _donHangMoiPageVM != null)
            {
                // The page is re-initialized only when it is a DonHangMoiPage and its stored view
                // model exists; otherwise it is used as it is.
                donHangMoiPage.InitializeWithViewModel(_donHangMoiPageVM);
            }

            // Clear drawer navigation stack trước khi switch tab
            _drawerNavigationStack.Clear();
            // The drawer is closed whichever branch runs below.
            IsLeftDrawerOpen = false;
            
            // Nếu đã ở tab Đơn hàng mới rồi thì set thẳng _currentTabPage và navigate
            // Nếu chưa thì set SelectedTabIndex để trigger OnSelectedTabIndexChanged
            if (SelectedTabIndex != 1)
            {
                SelectedTabIndex = 1; // Tab Đơn hàng mới
            }
            else
            {
                // Đã ở tab Đơn hàng mới rồi, chỉ cần set _currentTabPage và navigate
                _currentTabPage = page;
                // Here the tab index already equals 1, so this branch does the navigation
                // directly.
                _navPage.NavigateTo(page);
                // Header and bottom-tab configuration follow the page that
                // GetCurrentNavigationPage resolves from the tab page, not the tab page itself.
                var currentPage = GetCurrentNavigationPage(page);
                UpdateHeaderConfiguration(currentPage);
                UpdateBottomTabConfiguration(currentPage);
            }
        }

        /// <summary>
        /// Navigate đến Label Printer Settings page và đẩy vào navigation stack của drawer
        /// </summary>
        [RelayCommand]
        private void NavigateToLabelPrinterSettings()
        {
            // The ?. only guards a null ServiceProvider. GetRequiredService throws if the page is
            // not registered, so the null check mainly covers the missing provider.
            var labelSettingsPage = App.ServiceProvider?.GetRequiredService<LabelPrinterSettingsPage>();
            if (labelSettingsPage != null)
            {
                // The save hook is attached before the push, so a save on this page clears the
                // stack it is about to join and returns to the root.
                AttachSaveCompletedNavigateToRoot(labelSettingsPage.DataContext);
                _drawerNavigationStack.Push(labelSettingsPage);
                _navPage.NavigateTo(labelSettingsPage);
                UpdateHeaderConfiguration(labelSettingsPage);
                UpdateBottomTabConfiguration(labelSettingsPage);
                // The drawer closes only after navigation succeeds; if the page could not be
                // resolved, the drawer stays open.
                IsLeftDrawerOpen = false; // Đóng drawer sau khi navigate
            }
        }

        /// <summary>
        /// Navigate đến Addition Printer Settings page và đẩy vào navigation stack của drawer
        /// </summary>
        [RelayCommand]
        private void NavigateToAdditionPrinterSettings()
        {
            var additionSettingsPage = App.ServiceProvider?.GetRequiredService<AdditionPrinterSettingsPage>();
            if (additionSettingsPage != null)
            {
                AttachSaveCompletedNavigateToRoot(additionSettingsPage.DataContext);
                _drawerNavigationStack.Push(additionSettingsPage);
                _navPage.NavigateTo(additionSettingsPage);
                UpdateHeaderConfiguration(additionSettingsPage);
                UpdateBottomTabConfiguration(additionSettingsPage);
                IsLeftDrawerOpen = false;
            }
        }

        /// <summary>
        /// Navigate đến Addition Printer Label Settings page và đẩy vào navigation stack của drawer
        /// </summary>
        [RelayCommand]
        private void NavigateToAdditionPrinterLabelSettings()
        {
            var additionLabelSettingsPage = App.ServiceProvider?.GetRequiredService<AdditionPrinterLabelSettingsPage>();
            if (additionLabelSettingsPage != null)
            {
                AttachSaveCompletedNavigateToRoot(additionLabelSettingsPage.DataContext);
                _drawerNavigationStack.Push(additionLabelSettingsPage);
                _navPage.NavigateTo(additionLabelSettingsPage);
                UpdateHeaderConfiguration(additionLabelSettingsPage);
                UpdateBottomTabConfiguration(additionLabelSettingsPage);
                IsLeftDrawerOpen = false;
            }
        }
        /// <summary>
        /// Stop background polling khi đăng xuất
        /// </summary>
        public void StopBackgroundPolling()
        {
            // Page view models may be null and are skipped; the four Firebase services are called
            // directly.
            _donHangMoiPageVM?.StopPolling();
            _donHangTuongLaiPageVM?.StopPolling();
            _taiQuanPageVM?.StopPolling();
            _firebaseBillingRequestService.StopListening();
            _firebaseRestoShiftService.StopListening();
            _firebaseRestoFeedbackService.StopListening();
            _firebaseLowQtyInventoryService.StopListening();
            // Hides any low-stock prompt so it does not stay visible after the listeners stop.
            ShowLowQtyInventoryModal = false;
            RestoShiftLocalActionGuard.Clear();
            // Stopping and dropping the close timer keeps its Tick from presenting a queued
            // service request after polling stops.
            _restoServiceRequestCloseTimer?.Stop();
            _restoServiceRequestCloseTimer = null;
        }
        [RelayCommand]
        private async Task Logout()
        {
            // The logout request carries an empty push token together with this device's identity
            // fields from Helper.
            var dvToken = new Models.DeviceToken
            {
                pushToken = "",
                deviceId = Ralvelia.Utils.Helper.GetDeviceId(),
                deviceName = Ralvelia.Utils.Helper.GetDeviceName(),
                deviceModel = Ralvelia.Utils.Helper.GetDeviceModel(),
                deviceType = Ralvelia.Utils.Helper.GetDeviceType()
            };
            bool result = await AuthService.LogoutApi(dvToken);
            // The session is reset and the window switched only when the API reports success; on
            // failure the user stays on the dashboard and sees a message.
            if (result)
            {
                Ralvelia.Utils.Helper.ResetUserSession();
                _navigation.NavigateTo<OnboardingWindow>();
                _navigation.CloseWindow<DashboardWindow>();
            }
            else
            {
                MessageBox.Show("Đăng xuất thất bại. Vui lòng thử lại.");
            }
        }
        [RelayCommand]
        private void OpenPrinterOptionConfirm(string printerOption)
        {
            // A blank option or one equal to the current option opens no dialog, so no-op changes
            // never ask for confirmation.
            if (string.IsNullOrWhiteSpace(printerOption) || printerOption == CurrentPrinterOption)
                return;

            IsLeftDrawerOpen = false;
            // The choice is held as pending until it is confirmed or cancelled;
            // CurrentPrinterOption is not touched yet.
            PendingPrinterOption = printerOption;

            // Any value other than "printer_on" gets the disconnect wording.
            if (printerOption == "printer_on")
            {
                PrinterOptionConfirmTitle = "Bạn có chắc muốn mở chế độ Kết nối máy in tự động trên Thiết bị này?";
                PrinterOptionConfirmDescription = "*Lưu ý: Đây cần là thiết bị chính kết nối máy in.";
            }
            else
            {
                PrinterOptionConfirmTitle = "Bạn có chắc muốn Ngắt kết nối máy in tự động trên Thiết bị này?";
                PrinterOptionConfirmDescription = "*Lưu ý: Đơn hàng mới tới sẽ không in tự động được nữa.";
            }

            ShowPrinterOptionConfirmDialog = true;
        }

        [RelayCommand]
        private async Task ConfirmChangePrinterOptionAsync()
        {
            if (string.IsNullOrWhiteSpace(PendingPrinterOption))
                return;

            // The pending value is committed and cached before the toggle is synced.
            CurrentPrinterOption = PendingPrinterOption;
            await Helper.SavePrinterOptionCachedAsync(CurrentPrinterOption);
            // _isUpdatingPrinterOptionState is true only while PrinterOptionOn is assigned here
            // from the committed option.
            _isUpdatingPrinterOptionState = true;
            PrinterOptionOn = CurrentPrinterOption == "printer_on";
            _isUpdatingPrinterOptionState = false;
            // Reuses the cancel command to close the dialog and clear the pending and text fields
            // after the commit.
            CancelChangePrinterOption();
        }

        [RelayCommand]
        private void CancelChangePrinterOption()
        {
            ShowPrinterOptionConfirmDialog = false;
            PrinterOptionConfirmTitle = string.Empty;
            PrinterOptionConfirmDescription = string.Empty;
            PendingPrinterOption = string.Empty;
        }

        /// <summary>
        /// Cập nhật Firebase listener cho review quán (tenant): bắt đầu khi có tenantId > 0, dừng khi không.
        /// </summary>
        private void UpdateRestoFeedbackFirebaseListenerState()
        {
            // The current user id serves as the tenant id; zero or negative stops the listener.
            int tenantId = GlobalCurrentUserState.Instance.CurrentUserId;
            if (tenantId > 0)
            {
                _firebaseRestoFeedbackService.StartListening(tenantId, HandleRestoFeedbackFromFirebase);
            }
            else
            {
                _firebaseRestoFeedbackService.StopListening();
            }
        }

        private void HandleRestoFeedbackFromFirebase()
        {
            // Runs synchronously on the UI thread. When Application.Current is null, the event is
            // dropped. The flag is only set to true here.
            Application.Current?.Dispatcher.Invoke(() =>
            {
                CountOrderState.Instance.HasNewWebsiteReview = true;
            });
        }

        /// <summary>
        /// Cập nhật Firebase listener cho shift (Đóng ca/Mở ca): bắt đầu khi có tenantId > 0, dừng khi không.
        /// </summary>
        private void UpdateRestoShiftFirebaseListenerState()
        {
            int tenantId = GlobalCurrentUserState.Instance.CurrentUserId;
            if (tenantId > 0)
            {
                _firebaseRestoShiftService.StartListening(tenantId, HandleRestoShiftFromFirebase);
            }
            else
            {
                _firebaseRestoShiftService.StopListening();
            }
        }

        private void HandleRestoShiftFromFirebase(string action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null) return;

            // Fire-and-forget on the dispatcher. Exceptions from applying the remote shift event
            // are swallowed so they never reach the listener.
            _ = dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    // The view model is checked inside the dispatcher callback, so it is read on
                    // the UI thread when the event is applied.
                    if (_taiQuanPageVM == null) return;
                    await _taiQuanPageVM.ApplyRemoteRestoShiftEventAsync(action);
                }
                catch (Exception)
                {
                }
            });
        }

        private void UpdateRestoServiceRequestFirebaseListenerState()
        {
            int tenantId = GlobalCurrentUserState.Instance.CurrentUserId;
            if (tenantId > 0)
            {
                _firebaseBillingRequestService.StartListening(tenantId, HandleRestoBillingRequestFromFirebase);
            }
            else
            {
                _firebaseBillingRequestService.StopListening();
            }
        }

        private void HandleRestoBillingRequestFromFirebase(string tableName, long? requestedAt)
        {
            // Marshals to the UI thread because ShowRestoServiceRequest changes bound properties
            // and the queue.
            Application.Current?.Dispatcher.Invoke(() => ShowRestoServiceRequest(tableName, requestedAt));
        }

        private void ShowRestoServiceRequest(string tableName, long? requestedAt)
        {
            // The bell plays for every request, including ones that only get queued.
            _ = _audioService.PlayBellSoundAsync();

            // While a modal is shown or in its close delay, requests queue in arrival order
            // instead of replacing the visible one.
            if (_isShowingRestoServiceRequest || _isClosingRestoServiceRequest)
            {
                _restoServiceRequestQueue.Enqueue((tableName, requestedAt));
                return;
            }

            PresentRestoServiceRequest(tableName, requestedAt);
        }

        private void PresentRestoServiceRequest(string tableName, long? requestedAt)
        {
            _isShowingRestoServiceRequest = true;
            RestoServiceRequestTableName = tableName;
            // A missing timestamp leaves the time line empty.
            RestoServiceRequestTimeText = requestedAt.HasValue
                ? ToLocalTimeText(requestedAt.Value)
                : string.Empty;
            ShowRestoServiceRequestModal = true;
        }

        private void PresentNextRestoServiceRequestFromQueue()
        {
            // With nothing queued, every display field is reset and the showing flag is cleared,
            // so the next request is presented at once.
            if (_restoServiceRequestQueue.Count == 0)
            {
                _isShowingRestoServiceRequest = false;
                ShowRestoServiceRequestModal = false;
                RestoServiceRequestTableName = string.Empty;
                RestoServiceRequestTimeText = string.Empty;
                return;
            }

            // Dequeue is first-in first-out, so tables are shown in the order their calls arrived.
            var (tableName, requestedAt) = _restoServiceRequestQueue.Dequeue();
            PresentRestoServiceRequest(tableName, requestedAt);
        }

        [RelayCommand]
        private void HideRestoServiceRequest()
        {
            // Repeated hide commands during the close delay, or with no modal shown, are ignored.
            if (_isClosingRestoServiceRequest || !_isShowingRestoServiceRequest)
                return;

            _isClosingRestoServiceRequest = true;
            // The showing flag drops now, but _isClosingRestoServiceRequest keeps new arrivals
            // queued until the timer fires.
            _isShowingRestoServiceRequest = false;
            ShowRestoServiceRequestModal = false;

            // Any earlier timer is stopped first so only one pending Tick exists.
            _restoServiceRequestCloseTimer?.Stop();
            _restoServiceRequestCloseTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(RestoServiceRequestModalCloseDelayMs)
            };
            // Tick stops and clears its own timer, so it fires once, ends the closing state and
            // then shows the next queued request or resets.
            _restoServiceRequestCloseTimer.Tick += (_, _) =>
            {
                _restoServiceRequestCloseTimer?.Stop();
                _restoServiceRequestCloseTimer = null;
                _isClosingRestoServiceRequest = false;
                PresentNextRestoServiceRequestFromQueue();
            };
            _restoServiceRequestCloseTimer.Start();
        }

        private void UpdateLowQtyInventoryFirebaseListenerState()
        {
            int ownerId = GlobalCurrentUserState.Instance.CurrentUserId;
            // The feature must be exactly true; any other value stops the listener.
            bool hasInventoryFeature = FeatureState.Instance.AllowInventoryFeature == true;

            if (ownerId > 0 && hasInventoryFeature)
            {
                _firebaseLowQtyInventoryService.StartListening(
                    ownerId,
                    HandleLowQtyInventoryFromFirebase);
            }
            else
            {
                _firebaseLowQtyInventoryService.StopListening();
                // Hides the prompt on the UI thread whenever the listener is stopped.
                Application.Current?.Dispatcher.Invoke(() =>
                {
                    ShowLowQtyInventoryModal = false;
                });
            }
        }

        private void HandleLowQtyInventoryFromFirebase(int? lowItemCount)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                // External viewers and sessions that still require authorization never see the
                // low-stock prompt.
                if (IsExternalViewer || RequiresAuthorization)
                {
                    return;
                }

                // Only a positive count is shown, for example 3 gives "Có 3 nguyên liệu…". Null,
                // zero or negative counts use the generic sentence.
                LowQtyInventoryMessage = lowItemCount.HasValue && lowItemCount.Value > 0
                    ? $"Có {lowItemCount.Value} nguyên liệu sắp hết trong kho. Bạn có muốn tạo đề xuất nhập hàng?"
                    : "Có nguyên liệu sắp hết trong kho. Bạn có muốn tạo đề xuất nhập hàng?";

                ShowLowQtyInventoryModal = true;
            });
        }

        [RelayCommand]
        private void HideLowQtyInventory()
        {
            ShowLowQtyInventoryModal = false;
        }

        [RelayCommand]
        private void GoToSuggestLowInventory()
        {
            // The prompt closes before the permission check, so it is dismissed even when
            // navigation is refused.
            ShowLowQtyInventoryModal = false;

            if (IsExternalViewer || RequiresAuthorization)
            {
                return;
            }

            // Tab 4 is selected if needed. Navigate(4) runs only when tab 4 is already selected
            // and drawer pages are stacked; on tab 4 with an empty stack, neither runs.
            if (SelectedTabIndex != 4)
            {
                SelectedTabIndex = 4;
            }
            else if (_drawerNavigationStack.Count > 0)
            {
                Navigate(4);
            }

            IsLeftDrawerOpen = false;

            if (GetOrCreateVanHanhPage() is not Views.Pages.VanHanhPage vanHanhPage)
            {
                return;
            }

            // The suggestion page goes onto the VanHanh page's own navigation service, not the
            // dashboard's _navPage.
            var navigationService = vanHanhPage.PageNavigationService;
            if (App.ServiceProvider?.GetRequiredService<Views.Pages.DeXuatVaTaoPhieuNhapPage>() is not Views.Pages.DeXuatVaTaoPhieuNhapPage suggestPage)
            {
                return;
            }

            // Initialized to list only low-quantity items before it is navigated to.
            suggestPage.Initialize(navigationService, onlyLowQuantity: true);
            navigationService.NavigateTo(suggestPage);
        }

        private static string ToLocalTimeText(long timestamp)
        {
            // Values below 1_000_000_000_000 are treated as seconds and scaled to milliseconds.
            // For example, 1_000_000_000 becomes 1_000_000_000_000, while a value already at or
            // above the threshold is used as milliseconds.
            var unixTimeMilliseconds = timestamp < 1_000_000_000_000L ? timestamp * 1000L : timestamp;
            var localDateTime = DateTimeOffset.FromUnixTimeMilliseconds(unixTimeMilliseconds).ToLocalTime().DateTime;
            // Formats the local time as 24-hour hours and minutes.
            return $"Gọi lúc: {localDateTime:HH:mm}";
        }
    }
}
