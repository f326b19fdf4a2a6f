/*
 * Drives the dashboard's navigation inside its window: it builds some tab pages, routes the back
 * command, and opens pages from the side drawer. Two layers of history exist side by side. Each
 * tab page keeps its own PageNavigationService, and drawer pages are pushed onto
 * _drawerNavigationStack and shown through _navPage. After each change of the visible page,
 * UpdateHeaderConfiguration and UpdateBottomTabConfiguration run so the shell's header and bottom
 * tab match that page. NavigateBack unwinds the drawer stack before it touches tab history, and
 * switching accounts clears the stack and the cached tab pages and view models so nothing from the
 * previous user is kept.
 */
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DrawerViewModels;

using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Views.Dialogs;
using Ralvelia.Views.Pages;
using Ralvelia.Views.Pages.DrawerViews;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Velopack;
using System.Runtime.InteropServices;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Automation.Peers;
using static MaterialDesignThemes.Wpf.Theme;

namespace Ralvelia.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// Builds the LichSuPage tab. The page is resolved first because its view model is built
        /// from the page's own PageNavigationService. The handler is attached before
        /// InitializeWithViewModel, so any PageNavigated the page raises during initialization
        /// already reaches OnTabPageNavigated.
        /// </summary>
        private LichSuPage CreateLichSuPage()
        {
            var lichSuPage = App.ServiceProvider?.GetRequiredService<LichSuPage>();
            lichSuPage.PageNavigated += OnTabPageNavigated;
            var operatingRecordsService = App.ServiceProvider?.GetRequiredService<IOrderService>();
            var vm = new LichSuPageVM(
                lichSuPage.PageNavigationService, 
                operatingRecordsService);
            lichSuPage.InitializeWithViewModel(vm);
            return lichSuPage;
        }

        /// <summary>
        /// Builds the ThongBaoPage tab in the same order as CreateLichSuPage. Resolution failure is
        /// turned into an InvalidOperationException with a clear message instead of a null
        /// dereference later.
        /// </summary>
        private ThongBaoPage CreateThongBaoPage()
        {
            var thongBaoPage = App.ServiceProvider?.GetRequiredService<ThongBaoPage>();
            if (thongBaoPage == null)
                throw new InvalidOperationException("Cannot resolve ThongBaoPage from DI.");
            thongBaoPage.PageNavigated += OnTabPageNavigated;
            var notificationService = App.ServiceProvider?.GetRequiredService<INotificationService>();
            var vm = new ThongBaoPageVM(
                thongBaoPage.PageNavigationService, 
                notificationService);
            thongBaoPage.InitializeWithViewModel(vm);
            return thongBaoPage;
        }

        /// <summary>
        /// Builds the VanHanhPage tab. Its view model is also kept in _vanHanhPageVM so other
        /// members can reach it, and OnSwitchAccountSuccess clears it with the page.
        /// </summary>
        private VanHanhPage CreateVanHanhPage()
        {
            var vanHanhPage = App.ServiceProvider?.GetRequiredService<VanHanhPage>();
            if (vanHanhPage == null)
                throw new InvalidOperationException("Cannot resolve VanHanhPage from DI.");
            vanHanhPage.PageNavigated += OnTabPageNavigated;
            _vanHanhPageVM = new VanHanhPageVM(vanHanhPage.PageNavigationService);
            vanHanhPage.InitializeWithViewModel(_vanHanhPageVM);
            return vanHanhPage;
        }

        /// <summary>
        /// Lets a tab page change the shell chrome only while that page's tab is selected. The
        /// sender is compared by reference against the cached page for each index: 0 TaiQuan, 1
        /// DonHangMoi, 2 DonHangTuongLai, 3 LichSu, 4 VanHanh, 5 ThongBao. For example, LichSuPage
        /// navigating while SelectedTabIndex is 1 gives false and is ignored, so a background tab
        /// cannot overwrite the visible tab's header.
        /// </summary>
        private void OnTabPageNavigated(object sender, UserControl navigatedPage)
        {
            bool isFromTab = (sender == _donHangMoiPage && SelectedTabIndex == 1) ||
                             (sender == _donHangTuongLaiPage && SelectedTabIndex == 2) ||
                             (sender == _lichSuPage && SelectedTabIndex == 3) ||
                             (sender == _vanHanhPage && SelectedTabIndex == 4) ||
                             (sender == _thongBaoPage && SelectedTabIndex == 5) ||
                             (sender == _taiQuanPage && SelectedTabIndex == 0);

            if (isFromTab)
            {
                UpdateHeaderConfiguration(navigatedPage);
                UpdateBottomTabConfiguration(navigatedPage);
            }
        }

        /// <summary>
        /// Copies header settings from a page that implements IComponentHeaderConfig, or applies
        /// defaults for any other page.
        /// </summary>
        private void UpdateHeaderConfiguration(UserControl page)
        {
            // While authorization is required or the viewer is external, the header is left
            // exactly as it is, whatever page is shown.
            if (RequiresAuthorization || IsExternalViewer)
                return;

            if (page is IComponentHeaderConfig config)
            {
                ShowHeader = config.ShowHeader;
                // A null title from the page falls back to the default dashboard title, the same
                // one used in the else branch.
                HeaderTitle = config.HeaderTitle ?? "Jalnoro System - Quản lý đơn hàng";
                CustomHeaderContent = config.CustomHeaderContent;
                ShowBackButton = config.ShowBackButton;
                // The menu button is always the opposite of the back button, so exactly one of
                // them shows.
                ShowMenuButton = !config.ShowBackButton;
                CanGoBack = config.CanGoBack;
            }
            else
            {
                // Fallback: tiêu đề + nút menu trên header.
                ShowHeader = true;
                HeaderTitle = "Jalnoro System - Quản lý đơn hàng";
                CustomHeaderContent = null;
                ShowBackButton = false;
                ShowMenuButton = true;
                CanGoBack = false;
            }
        }

        /// <summary>
        /// Pages that do not implement IComponentBottomTabConfig hide the bottom tab, so it shows
        /// only when a page asks for it.
        /// </summary>
        private void UpdateBottomTabConfiguration(UserControl page)
        {
            if (page is IComponentBottomTabConfig tabConfig)
            {
                ShowBottomTab = tabConfig.ShowBottomTab;
            }
            else
            {
                ShowBottomTab = false;
            }
        }

        /// <summary>
        /// Back handling in priority order: drawer pages first, then the selected tab's own
        /// history. If the drawer stack is empty and the tab cannot go back, nothing happens.
        /// </summary>
        [RelayCommand]
        private void NavigateBack()
        {
            if (_drawerNavigationStack.Count > 0)
            {
                // The top drawer page may handle back itself, for example to close an inner step.
                // When TryHandleDrawerBack returns true, nothing is popped and the drawer flag is
                // left alone.
                if (_drawerNavigationStack.Peek() is IInterceptDrawerBack interceptDrawerBack
                    && interceptDrawerBack.TryHandleDrawerBack())
                {
                    return;
                }

                _drawerNavigationStack.Pop();
                // With pages still on the stack, the new top is shown and drives the header. With
                // two pages, A then B, popping B shows A.
                if (_drawerNavigationStack.Count > 0)
                {
                    var prevDrawerPage = _drawerNavigationStack.Peek();
                    _navPage.NavigateTo(prevDrawerPage);
                    UpdateHeaderConfiguration(prevDrawerPage);
                    UpdateBottomTabConfiguration(prevDrawerPage);
                }
                else if (_currentTabPage != null)
                {
                    // Once the last drawer page is gone, the tab page is shown again. The header
                    // is taken from GetCurrentNavigationPage, the page nested inside the tab, so a
                    // detail page inside the tab keeps its back button. If there is no current tab
                    // page, the stack is still emptied but nothing is navigated.
                    _navPage.NavigateTo(_currentTabPage);
                    var p = GetCurrentNavigationPage(_currentTabPage);
                    UpdateHeaderConfiguration(p);
                    UpdateBottomTabConfiguration(p);
                }
                // The drawer is closed in both drawer branches. The early return keeps tab history
                // untouched whenever a drawer page was on the stack.
                IsLeftDrawerOpen = false;
                return;
            }

            // Picks the navigation service of the selected tab. The type patterns also reject
            // null, so a tab that was never created or was cleared, or an index outside 0 to 5,
            // leaves currentNav null and back does nothing.
            Ralvelia.Navigation.IPageNavigationService currentNav = null;
            switch (SelectedTabIndex)
            {
                case 0:
                    if (_taiQuanPage is TaiQuanPage taiQuanPage) currentNav = taiQuanPage.PageNavigationService;
                    break;
                case 1:
                    if (_donHangMoiPage is DonHangMoiPage donHangMoiPage) currentNav = donHangMoiPage.PageNavigationService;
                    break;
                case 2:
                    if (_donHangTuongLaiPage is DonHangTuongLaiPage donHangTuongLaiPage) currentNav = donHangTuongLaiPage.PageNavigationService;
                    break;
                case 3:
                    if (_lichSuPage is LichSuPage lichSuPage) currentNav = lichSuPage.PageNavigationService;
                    break;
                case 4:
                    if (_vanHanhPage is VanHanhPage vanHanhPage) currentNav = vanHanhPage.PageNavigationService;
                    break;
                case 5:
                    if (_thongBaoPage is ThongBaoPage thongBaoPage) currentNav = thongBaoPage.PageNavigationService;
                    break;
            }

            if (currentNav != null && currentNav.CanGoBack)
            {
                // The nested page can change how back behaves. An OrderDeliveryPage can consume
                // the back itself by asking for confirmation when TryNavigateBackWithConfirm
                // returns true.
                var nested = GetNestedPageForCurrentTab();
                if (nested is OrderDeliveryPage { } od && od.TryNavigateBackWithConfirm())
                {
                    return;
                }

                // A Detail page with ShouldForceReloadOnBack set goes back with true passed to
                // GoBack. All other pages use the plain GoBack.
                if (nested is Detail { ShouldForceReloadOnBack: true })
                {
                    currentNav.GoBack(true);
                    return;
                }

                currentNav.GoBack();
            }
        }

        /// <summary>
        /// Returns the page currently shown inside the selected tab, using the same index mapping
        /// as OnTabPageNavigated. It returns null when that tab's page is not built or the index is
        /// outside 0 to 5.
        /// </summary>
        private UserControl GetNestedPageForCurrentTab()
        {
            return SelectedTabIndex switch
            {
                0 => _taiQuanPage != null ? GetCurrentNavigationPage(_taiQuanPage) : null,
                1 => _donHangMoiPage != null ? GetCurrentNavigationPage(_donHangMoiPage) : null,
                2 => _donHangTuongLaiPage != null ? GetCurrentNavigationPage(_donHangTuongLaiPage) : null,
                3 => _lichSuPage != null ? GetCurrentNavigationPage(_lichSuPage) : null,
                4 => _vanHanhPage != null ? GetCurrentNavigationPage(_vanHanhPage) : null,
                5 => _thongBaoPage != null ? GetCurrentNavigationPage(_thongBaoPage) : null,
                _ => null
            };
        }

        /// <summary>
        /// Each maintenance command below only fills a parameter with a header title, a button
        /// label and a website address, then opens the shared maintenance page with it.
        /// </summary>
        [RelayCommand]
        private void NavigateToRestoStoreSettings()
        {
            var parameter = new Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter
            {
                HeaderTitle = "Thông tin quán",
                ButtonText = "Mở trang cài đặt trên website",
                WebsiteUrl = "https://store.example/dashboard/setting-store/store-information/"
            };

            NavigateToMaintenanceFeature(parameter);
        }

        [RelayCommand]
        private void NavigateToMenuMaintenance()
        {
            var parameter = new Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter
            {
                HeaderTitle = "Quản lý thực đơn",
                ButtonText = "Mở trang Quản lý thực đơn",
                WebsiteUrl = "https://store.example/dashboard/setting-store/menu-manager/"
            };

            NavigateToMaintenanceFeature(parameter);
        }

        [RelayCommand]
        private void NavigateToAddonGroupsMaintenance()
        {
            var parameter = new Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter
            {
                HeaderTitle = "Nhóm món thêm",
                ButtonText = "Mở trang Nhóm món thêm",
                WebsiteUrl = "https://store.example/dashboard/setting-store/extra-dish-group/"
            };

            NavigateToMaintenanceFeature(parameter);
        }

        [RelayCommand]
        private void NavigateToDiscountCodesMaintenance()
        {
            var parameter = new Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter
            {
                HeaderTitle = "Mã giảm giá",
                ButtonText = "Mở trang Mã giảm giá",
                WebsiteUrl = "https://store.example/dashboard/setting-store/discount-manager/"
            };

            NavigateToMaintenanceFeature(parameter);
        }

        [RelayCommand]
        private void NavigateToPromotionsMaintenance()
        {
            var parameter = new Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter
            {
                HeaderTitle = "Chương trình ưu đãi",
                ButtonText = "Mở trang Chương trình ưu đãi",
                WebsiteUrl = "https://store.example/dashboard/setting-store/sales-program/"
            };

            NavigateToMaintenanceFeature(parameter);
        }

        [RelayCommand]
        private void NavigateToServiceTypesMaintenance()
        {
            var parameter = new Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter
            {
                HeaderTitle = "Loại dịch vụ",
                ButtonText = "Mở trang Loại dịch vụ",
                WebsiteUrl = "https://store.example/dashboard/setting-store/service-type/"
            };

            NavigateToMaintenanceFeature(parameter);
        }

        [RelayCommand]
        private void NavigateToExpenseTypesMaintenance()
        {
            // This variant hides the website button and shows an explanatory sub text instead, so
            // no address is set.
            var parameter = new Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter
            {
                HeaderTitle = "Loại khoản chi",
                SubText = "Để thực hiện tính năng này, vui lòng truy cập ứng dụng Jalnoro trên điện thoại.",
                ShowWebsiteButton = false
            };

            NavigateToMaintenanceFeature(parameter);
        }

        /// <summary>
        /// These permission checks are computed from GlobalCurrentUserState on every read and are
        /// not stored. After a switch to a different user, they give that user's answer on the next
        /// read.
        /// </summary>
        public bool HasBaoCaoBanHangPermission
            => Helper.CheckPermission(GlobalCurrentUserState.Instance.Permissions, MerchantRolePermission.BAO_CAO_BAN_HANG, GlobalCurrentUserState.Instance.IsTurnOnMerchantRole);

        public bool HasQuanLyAdminCodePermission
            => Helper.CheckPermission(GlobalCurrentUserState.Instance.Permissions, MerchantRolePermission.QUAN_LY_ADMIN_CODE, GlobalCurrentUserState.Instance.IsTurnOnMerchantRole);

        /// <summary>
        /// True only when an admin PIN exists and has not yet been verified. Both flags are
        /// compared with == true, so a null HaveAdminPinCode hides the menu, and a null
        /// VerifiedAdminPinCode counts as not verified.
        /// </summary>
        public bool ShowUnlockAdminMenu
            => (GlobalCurrentUserState.Instance.HaveAdminPinCode == true)
               && !(GlobalCurrentUserState.Instance.VerifiedAdminPinCode == true);

        /// <summary>
        /// Shared path for opening a drawer page. The page is pushed before navigating so that
        /// NavigateBack can always find it on top, then the chrome is updated and the drawer
        /// closed. Several commands below repeat these same steps inline.
        /// </summary>
        private void NavigateToDrawerPage(UserControl page)
        {
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        [RelayCommand]
        private void NavigateToBaoCaoDoanhThu()
        {
            // The command does nothing without the sales-report permission. A new view model and
            // page are built on each call, so no report state carries over between visits.
            if (!HasBaoCaoBanHangPermission) return;
            var vm = new BaoCaoDoanhThuVM();
            NavigateToDrawerPage(new BaoCaoDoanhThuPage(vm));
        }

        [RelayCommand]
        private void NavigateToBaoCaoMonBanRa()
        {
            if (!HasBaoCaoBanHangPermission) return;
            var vm = new BaoCaoMonBanRaVM();
            NavigateToDrawerPage(new BaoCaoMonBanRaPage(vm));
        }

        [RelayCommand]
        private void NavigateToBaoCaoSoDoanhThu()
        {
            if (!HasBaoCaoBanHangPermission) return;
            var vm = new BaoCaoSoDoanhThuVM();
            NavigateToDrawerPage(new BaoCaoSoDoanhThuPage(vm));
        }

        [RelayCommand]
        private void NavigateToEnterPinCodeCentral()
        {
            // The view model is handed OnEnterPinCodeCentralVerified to call once the PIN is
            // accepted.
            var vm = new EnterAdminPinCodeVM(OnEnterPinCodeCentralVerified);
            NavigateToDrawerPage(new EnterPinCodeCentralPage(vm));
        }

        /// <summary>
        /// After a successful unlock, it shows a toast, waits one second, then leaves the PIN page.
        /// Because the method is async void, an exception here is not returned to the view model
        /// that called it.
        /// </summary>
        private async void OnEnterPinCodeCentralVerified()
        {
            Ralvelia.Utils.MaterialDialogHelper.ShowSuccessToast("Đã mở khoá mã quản trị thành công.", 5000);
            await Task.Delay(1000);
            // The page is left only if the PIN page is still on top after the delay. If the user
            // has already navigated elsewhere, that page is not popped.
            if (_drawerNavigationStack.Count > 0 && _drawerNavigationStack.Peek() is EnterPinCodeCentralPage)
            {
                NavigateBack();
            }
        }

        [RelayCommand]
        private void NavigateToChangeAdminPinCode()
        {
            // Success leads to the same sign-out as a password change. Cancelling is routed
            // through NavigateBack, so interception and the drawer stack are respected.
            if (!HasQuanLyAdminCodePermission) return;
            var vm = new ChangeAdminPinCodeVM(OnChangePasswordSuccess, () => NavigateBack());
            NavigateToDrawerPage(new ChangeAdminPinCodePage(vm));
        }

        private void NavigateToMaintenanceFeature(Ralvelia.Navigation.ParameterModels.MaintenanceFeatureNavigationParameter parameter)
        {
            // The maintenance page comes from DI. ApplyParameter runs before navigation so the
            // page has its title and button before it is shown, and the parameter is also passed
            // to NavigateTo. If the provider or the page is null, nothing happens and the drawer
            // stays open.
            var page = App.ServiceProvider?.GetRequiredService<Ralvelia.Views.Pages.DrawerViews.MaintenanceFeaturePage>();
            if (page != null)
            {
                page.ApplyParameter(parameter);
                _drawerNavigationStack.Push(page);
                _navPage.NavigateTo(page, parameter);
                UpdateHeaderConfiguration(page);
                UpdateBottomTabConfiguration(page);
                IsLeftDrawerOpen = false;
            }
        }

        [RelayCommand]
        private void NavigateToSwitchAccount()
        {
            // SwitchAccountVM gets the window navigation service and OnSwitchAccountSuccess, which
            // resets the dashboard once another account is active.
            var vm = new SwitchAccountVM(_navigation, OnSwitchAccountSuccess);
            var page = new Views.Pages.DrawerViews.SwitchAccount(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        [RelayCommand]
        private void NavigateToChangePassword()
        {
            // Chỉ dành cho người có quyền 'Quản lý Admin code'
            if (!Helper.CheckPermission(GlobalCurrentUserState.Instance.Permissions, MerchantRolePermission.QUAN_LY_ADMIN_CODE, GlobalCurrentUserState.Instance.IsTurnOnMerchantRole))
                return;
            // On success the user is signed out through OnChangePasswordSuccess, so the drawer
            // stack is never unwound for this page.
            var vm = new ChangePasswordVM(_navigation, OnChangePasswordSuccess);
            var page = new Views.Pages.DrawerViews.ChangePasswordPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        /// <summary>
        /// Clears the session, then opens the onboarding window before closing the dashboard, so a
        /// window stays open for the whole handover.
        /// </summary>
        private void OnChangePasswordSuccess()
        {
            // Sau khi đổi mật khẩu thành công, đăng xuất và chuyển về màn hình đăng nhập
            Helper.ResetUserSession();
            _navigation.NavigateTo<Views.OnboardingWindow>();
            _navigation.CloseWindow<Views.DashboardWindow>();
        }

        public bool IsTurnOnUserAccountCreationInApp
            => GlobalCurrentUserState.Instance.IsTurnOnUserAccountCreationInApp == true;

        [RelayCommand]
        private void NavigateToCreateInternalAccount()
        {
            // The page can only be opened when the user state enables creating accounts in the
            // app. The flag is re-read on each call.
            if (!IsTurnOnUserAccountCreationInApp) return;
            var vm = new CreateInternalAccountVM(OnInternalAccountCreated);
            var page = new CreateInternalAccountPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        /// <summary>
        /// The verify page is pushed above the create page, which stays on the stack beneath it.
        /// The drawer is not touched here because opening the create page already closed it.
        /// </summary>
        private void OnInternalAccountCreated(string email)
        {
            var verifyVm = new VerifyInternalAccountEmailVM(email, OnInternalAccountVerified);
            var verifyPage = new VerifyInternalAccountEmailPage(verifyVm);
            _drawerNavigationStack.Push(verifyPage);
            _navPage.NavigateTo(verifyPage);
            UpdateHeaderConfiguration(verifyPage);
            UpdateBottomTabConfiguration(verifyPage);
        }

        /// <summary>
        /// After verification, the whole stack is cleared at once, removing both the verify page
        /// and the create page, and the current tab page is shown again with its nested page's
        /// header.
        /// </summary>
        private void OnInternalAccountVerified()
        {
            _drawerNavigationStack.Clear();
            IsLeftDrawerOpen = false;
            if (_currentTabPage != null)
            {
                _navPage.NavigateTo(_currentTabPage);
                var page = GetCurrentNavigationPage(_currentTabPage);
                UpdateHeaderConfiguration(page);
                UpdateBottomTabConfiguration(page);
            }
        }

        [RelayCommand]
        private void NavigateToGeneralSettings()
        {
            var vm = new GeneralSettingsVM();
            var page = new Views.Pages.DrawerViews.GeneralSettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        /// <summary>
        /// Each settings command below is enabled only while merchant status is not loading. The
        /// toolkit requeries CanExecute only when the command's NotifyCanExecuteChanged is raised,
        /// so changes to LoadingMerchantStatus reach the buttons only through that call.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanNavigateToGrabSettings))]
        private void NavigateToGrabSettings()
        {
            // The view model's close callback goes through NavigateBack, so leaving this page pops
            // it like the back button does.
            var vm = new GrabSettingsVM(() =>
            {
                NavigateBack();
            });
            var page = new Views.Pages.DrawerViews.GrabSettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        [RelayCommand(CanExecute = nameof(CanNavigateToSpfSettings))]
        private void NavigateToSpfSettings()
        {
            var vm = new SpfSettingsVM(() =>
            {
                NavigateBack();
            });
            var page = new Views.Pages.DrawerViews.SpfSettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        [RelayCommand(CanExecute = nameof(CanNavigateToKDeliverySettings))]
        private void NavigateToKDeliverySettings()
        {
            var vm = new KDeliverySettingsVM(() =>
            {
                NavigateBack();
            });
            var page = new Views.Pages.DrawerViews.KDeliverySettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        [RelayCommand(CanExecute = nameof(CanNavigateToBefoodSettings))]
        private void NavigateToBefoodSettings()
        {
            var vm = new BefoodSettingsVM(() =>
            {
                NavigateBack();
            });
            var page = new Views.Pages.DrawerViews.BefoodSettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        [RelayCommand(CanExecute = nameof(CanNavigateToXanhSettings))]
        private void NavigateToXanhSettings()
        {
            var vm = new XanhSettingsVM(() =>
            {
                NavigateBack();
            });
            var page = new Views.Pages.DrawerViews.XanhSettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        /// <summary>
        /// All these predicates depend only on LoadingMerchantStatus, so every delivery settings
        /// command is enabled or disabled together.
        /// </summary>
        private bool CanNavigateToGrabSettings() => !LoadingMerchantStatus;
        private bool CanNavigateToSpfSettings() => !LoadingMerchantStatus;
        private bool CanNavigateToKDeliverySettings() => !LoadingMerchantStatus;
        private bool CanNavigateToBefoodSettings() => !LoadingMerchantStatus;

        [RelayCommand(CanExecute = nameof(CanNavigateToShopeeSettings))]
        private void NavigateToShopeeSettings()
        {
            var vm = new ShopeeSettingsVM(() =>
            {
                NavigateBack();
            });
            var page = new Views.Pages.DrawerViews.ShopeeSettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        [RelayCommand(CanExecute = nameof(CanNavigateToTiktokShopSettings))]
        private void NavigateToTiktokShopSettings()
        {
            var vm = new TiktokShopSettingsVM(() =>
            {
                NavigateBack();
            });
            var page = new Views.Pages.DrawerViews.TiktokShopSettingsPage(vm);
            _drawerNavigationStack.Push(page);
            _navPage.NavigateTo(page);
            UpdateHeaderConfiguration(page);
            UpdateBottomTabConfiguration(page);
            IsLeftDrawerOpen = false;
        }

        private bool CanNavigateToXanhSettings() => !LoadingMerchantStatus;
        private bool CanNavigateToShopeeSettings() => !LoadingMerchantStatus;
        private bool CanNavigateToTiktokShopSettings() => !LoadingMerchantStatus;

        /// <summary>
        /// Resets the dashboard for the newly active account. Polling stops first so no request for
        /// the old account is still running while state is torn down.
        /// </summary>
        private void OnSwitchAccountSuccess()
        {
            StopBackgroundPolling();

            _drawerNavigationStack.Clear();

            ReportState.Instance.Reset();

            // After the switch the selection returns to tab index 1.
            SelectedTabIndex = 1;

            // Every cached tab page is dropped so none of them is reused for the new account.
            _donHangMoiPage = null;
            _donHangTuongLaiPage = null;
            _lichSuPage = null;
            _vanHanhPage = null;
            _vanHanhPageVM = null;
            _thongBaoPage = null;
            _taiQuanPage = null;

            // The TaiQuan view model's polling is stopped before its reference is cleared. After
            // the reference is null, nothing here could reach it to stop it.
            _taiQuanPageVM?.StopPolling();
            _taiQuanPageVM = null;
            _donHangMoiPageVM = null;
            _donHangTuongLaiPageVM = null;

            // These flags are reset so the first background reloads run again for the new account.
            _hasTriggeredInitialBackgroundReload = false;
            _hasTriggeredTaiQuanBackgroundReload = false;

            // User info is reloaded first, so the device approval check and the listener updates
            // that follow run after it.
            LoadUserInfo();
            CheckAndShowDeviceApproval();
            UpdateRestoServiceRequestFirebaseListenerState();
            UpdateRestoShiftFirebaseListenerState();
            UpdateRestoFeedbackFirebaseListenerState();
            UpdateLowQtyInventoryFirebaseListenerState();
        }

        [RelayCommand]
        private void NavigateToMainPrinterSettings()
        {
            // The printer settings page is resolved from DI. A completion handler is attached to
            // its DataContext before it is shown, and nothing happens if resolution gives null.
            var page = App.ServiceProvider?.GetRequiredService<Ralvelia.Views.Pages.DrawerViews.PrinterSettingsPage>();
            if (page != null)
            {
                AttachSaveCompletedNavigateToRoot(page.DataContext);

                _drawerNavigationStack.Push(page);
                _navPage.NavigateTo(page);
                UpdateHeaderConfiguration(page);
                UpdateBottomTabConfiguration(page);
                IsLeftDrawerOpen = false;
            }
        }
    }
}
