/*
 * Backs a page of navigation tiles grouped into three collapsible sections, exposing visibility
 * flags, per-section tile counts, a badge and commands that open other pages. The constructor
 * subscribes to the FeatureState, CountOrderState and GlobalCurrentUserState singletons and
 * re-raises PropertyChanged for the computed properties that depend on the changed value, since
 * those getters hold no state of their own. Most commands resolve a page from App.ServiceProvider,
 * call its Initialize with the shared navigation service, sometimes call OnNavigatedTo, and then
 * hand the page to that service. The CRM and attendance commands first check feature flags and
 * permissions and show a warning dialog when access is refused.
 */
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Dialogs;
using Ralvelia.Views.Pages;
using Ralvelia.Views.Pages.Crm;
using Ralvelia.Views.Pages.DrawerViews;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class VanHanhPageVM : ObservableObject
    {
        /// <summary>
        /// Shared by every command: it is passed to each resolved page's Initialize and performs
        /// the actual navigation.
        /// </summary>
        private readonly IPageNavigationService _navPageService;

        /// <summary>
        /// The toolkit generates IsVanHanhChungExpanded from this field; it starts as true, so the
        /// section opens expanded, and only the matching toggle command changes it.
        /// </summary>
        [ObservableProperty]
        private bool isVanHanhChungExpanded = true;

        [ObservableProperty]
        private bool isQuanLyKhoExpanded = true;

        [ObservableProperty]
        private bool isQuanLyNhanVienExpanded = true;

        public VanHanhPageVM(IPageNavigationService navPageService)
        {
            _navPageService = navPageService;
            // The handlers compare names with nameof, so a renamed state property stays matched. A
            // change that affects a count must also raise that count, or the bound number goes
            // stale while the tiles change.
            FeatureState.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName is nameof(FeatureState.AllowInventoryFeature))
                {
                    OnPropertyChanged(nameof(ShowInventorySection));
                    OnPropertyChanged(nameof(QuanLyKhoCount));
                }
                if (e.PropertyName is nameof(FeatureState.AllowCrmFeature))
                {
                    OnPropertyChanged(nameof(ShowCrmTile));
                    OnPropertyChanged(nameof(VanHanhChungCount));
                }
                if (e.PropertyName is nameof(FeatureState.AllowWebsiteFeature))
                {
                    OnPropertyChanged(nameof(ShowWebsiteReviewTile));
                    OnPropertyChanged(nameof(VanHanhChungCount));
                }
            };

            CountOrderState.Instance.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == nameof(CountOrderState.PhieuNhapHangMoiCount))
                    OnPropertyChanged(nameof(PhieuNhapHangBadge));
                if (e.PropertyName == nameof(CountOrderState.HasNewWebsiteReview))
                    OnPropertyChanged(nameof(HasNewWebsiteReview));
            };

            GlobalCurrentUserState.Instance.PropertyChanged += (_, e) =>
            {
                // Both values feed the permission checks below, so a change to either one
                // refreshes all four inventory-related properties together.
                if (e.PropertyName is nameof(GlobalCurrentUserState.Permissions)
                    or nameof(GlobalCurrentUserState.IsTurnOnMerchantRole))
                {
                    OnPropertyChanged(nameof(CanManageInventoryOnApp));
                    OnPropertyChanged(nameof(CanHideKiemKhoPhieuNhapHangOnApp));
                    OnPropertyChanged(nameof(ShowKiemKhoPhieuNhapHangTiles));
                    OnPropertyChanged(nameof(QuanLyKhoCount));
                }
            };
        }

        public bool ShowInventorySection => FeatureState.Instance.AllowInventoryFeature;

        /// <summary>
        /// Constant, so the CRM tile is always shown and counted; whether it may be used is decided
        /// in NavigateToCrm.
        /// </summary>
        public bool ShowCrmTile => true;

        public bool ShowWebsiteReviewTile => FeatureState.Instance.AllowWebsiteFeature;

        public bool HasNewWebsiteReview => CountOrderState.Instance.HasNewWebsiteReview;

        public bool CanManageInventoryOnApp
        {
            get
            {
                var user = GlobalCurrentUserState.Instance;
                // Comparing with true makes a null IsTurnOnMerchantRole count as off, and the &&
                // then skips CheckPermission entirely.
                bool turnOn = user.IsTurnOnMerchantRole == true;
                return turnOn && Helper.CheckPermission(
                    user.Permissions,
                    MerchantRolePermission.INVENTORY_ALLOW_MANAGE_ON_APP,
                    user.IsTurnOnMerchantRole);
            }
        }

        public bool CanHideKiemKhoPhieuNhapHangOnApp
        {
            get
            {
                var user = GlobalCurrentUserState.Instance;
                return Helper.CheckPermissionForHideKiemKhoPhieuNhapHangOnApp(
                    user.Permissions,
                    user.IsTurnOnMerchantRole);
            }
        }

        /// <summary>
        /// The Kiem kho and Phieu nhap tiles share one flag, so they always appear or disappear as
        /// a pair.
        /// </summary>
        public bool ShowKiemKhoPhieuNhapHangTiles => !CanHideKiemKhoPhieuNhapHangOnApp;

        /// <summary>Số phiếu nhập hàng mới; chỉ hiện khi &gt; 0.</summary>
        public int? PhieuNhapHangBadge
        {
            get
            {
                int c = CountOrderState.Instance.PhieuNhapHangMoiCount;
                // Zero or a negative count becomes null, which lets the view hide the badge; for
                // example, 3 gives 3 and 0 gives null.
                return c > 0 ? c : null;
            }
        }

        public string VanHanhChungExpandIcon => IsVanHanhChungExpanded ? "ChevronUp" : "ChevronDown";

        public string QuanLyKhoExpandIcon => IsQuanLyKhoExpanded ? "ChevronUp" : "ChevronDown";

        public string QuanLyNhanVienExpandIcon => IsQuanLyNhanVienExpanded ? "ChevronUp" : "ChevronDown";

        public int VanHanhChungCount
        {
            get
            {
                // With ShowCrmTile constant, the result is 3 when the website feature is allowed
                // and 2 otherwise.
                int n = 1; // Đặt hàng tại quầy (luôn hiện)
                if (ShowCrmTile) n++;
                if (ShowWebsiteReviewTile) n++;
                return n;
            }
        }

        public int QuanLyKhoCount
        {
            get
            {
                // Example: tiles not hidden and inventory management allowed gives 2 + 3 = 5;
                // tiles hidden and management not allowed gives 0.
                int n = CanHideKiemKhoPhieuNhapHangOnApp ? 0 : 2; // Phiếu nhập + Kiểm kho
                if (CanManageInventoryOnApp)
                    n += 3; // Tồn kho + Giá vốn + Tìm nguyên liệu
                return n;
            }
        }

        [RelayCommand]
        private void ToggleVanHanhChung()
        {
            IsVanHanhChungExpanded = !IsVanHanhChungExpanded;
            // The generated setter only notifies its own property, so the derived icon name must
            // be raised here or the chevron would not flip.
            OnPropertyChanged(nameof(VanHanhChungExpandIcon));
        }

        [RelayCommand]
        private void ToggleQuanLyKho()
        {
            IsQuanLyKhoExpanded = !IsQuanLyKhoExpanded;
            OnPropertyChanged(nameof(QuanLyKhoExpandIcon));
        }

        [RelayCommand]
        private void ToggleQuanLyNhanVien()
        {
            IsQuanLyNhanVienExpanded = !IsQuanLyNhanVienExpanded;
            OnPropertyChanged(nameof(QuanLyNhanVienExpandIcon));
        }

        [RelayCommand]
        private void NavigateToReviewFromFoodApp()
        {
            // The null-conditional means a missing provider leaves page null and the command does
            // nothing, while GetRequiredService itself throws if the page type is not registered.
            var page = App.ServiceProvider?.GetRequiredService<ReviewFromFoodAppPage>();
            if (page != null)
            {
                page.Initialize(_navPageService);
                page.OnNavigatedTo();
                _navPageService.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToReviewFromWebsite()
        {
            // The flag is cleared before the page is resolved, so it is cleared even when no page
            // can be created.
            CountOrderState.Instance.HasNewWebsiteReview = false;
            var page = App.ServiceProvider?.GetRequiredService<ReviewFromWebsitePage>();
            if (page != null)
            {
                page.Initialize(_navPageService);
                page.OnNavigatedTo();
                _navPageService.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToKiemKho()
        {
            var page = App.ServiceProvider?.GetRequiredService<KiemKhoMainPage>();
            if (page != null)
            {
                page.Initialize(_navPageService);
                _navPageService.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToPhieuNhapHang()
        {
            var page = App.ServiceProvider?.GetRequiredService<DanhSachPhieuNhapHangPage>();
            if (page != null)
            {
                page.Initialize(_navPageService);
                _navPageService.NavigateTo(page);
            }
        }

        [RelayCommand]
        private async Task NavigateToTonKho()
        {
            // Chờ 1 chút để đảm bảo dialog trước đó đã đóng hoàn toàn
            await Task.Delay(80);

            // Only InvalidOperationException is caught; any other exception from the dialog or the
            // page propagates out of the command.
            try
            {
                var dialog = new TonKhoPickerDialog();
                // Awaits until the dialog closes; only a non-empty string result leads to
                // navigation, so cancelling or closing with any other value does nothing.
                var result = await DialogHost.Show(dialog, "RootDialog");

                // Mở TonKhoListPage theo lựa chọn người dùng
                if (result is string inventoryKind && !string.IsNullOrEmpty(inventoryKind))
                {
                    var page = App.ServiceProvider?.GetRequiredService<TonKhoListPage>();
                    if (page != null)
                    {
                        // Unlike the other pages, this one receives the kind chosen in the dialog,
                        // so the list opens already scoped to that choice.
                        page.Initialize(_navPageService, inventoryKind);
                        page.OnNavigatedTo();
                        _navPageService.NavigateTo(page);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // Dialog chưa sẵn sàng, bỏ qua an toàn
            }
        }

        [RelayCommand]
        private void NavigateToGiaVon()
        {
            var page = App.ServiceProvider?.GetRequiredService<GiaVonPage>();
            if (page != null)
            {
                page.Initialize(_navPageService);
                page.OnNavigatedTo();
                _navPageService.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToTimKiemNguyenLieu()
        {
            var page = App.ServiceProvider?.GetRequiredService<TimKiemNguyenLieuPage>();
            if (page != null)
            {
                page.Initialize(_navPageService);
                _navPageService.NavigateTo(page);
            }
        }

        [RelayCommand]
        private async Task NavigateToCrm()
        {
            // The checks run in a fixed order, and each failure ends the command: feature not
            // allowed goes to the maintenance page, then a merchant role that is not on shows a
            // warning, then a failed permission check shows a warning.
            if (!FeatureState.Instance.AllowCrmFeature)
            {
                NavigateToMaintenanceFeature(new MaintenanceFeatureNavigationParameter
                {
                    HeaderTitle = "Crm - Chăm sóc khách hàng",
                    TitleText = "Crm - Chăm sóc khách hàng",
                    SubText = "Để mở tính năng này vui lòng bấm Đăng ký -> Chọn Quản lý CRM tại mục tính năng nâng cao.",
                    ShowWebsiteButton = false,
                });
                return;
            }

            var user = GlobalCurrentUserState.Instance;
            // As in CanManageInventoryOnApp, a null value is treated as off.
            if (user.IsTurnOnMerchantRole != true)
            {
                await MaterialDialogHelper.ShowWarningAsync("Vui lòng đăng nhập trên thiết bị Admin để sử dụng tính năng này.", "Thông báo");
                return;
            }

            if (!Helper.CheckPermission(user.Permissions, MerchantRolePermission.CRM_MANAGE_CUSTOMERS_ANALYSIS_ON_APP, user.IsTurnOnMerchantRole))
            {
                await MaterialDialogHelper.ShowWarningAsync("Bạn không có quyền truy cập tính năng này", "Thông báo");
                return;
            }

            // Navigates by page type instead of passing a resolved instance, so no Initialize or
            // OnNavigatedTo call is made here.
            _navPageService.NavigateTo<CrmHubPage>();
        }

        [RelayCommand]
        private async Task NavigateToChamCong()
        {
            var user = GlobalCurrentUserState.Instance;
            // There is no feature flag or merchant-role check first; IsTurnOnMerchantRole is
            // passed unchanged to CheckPermission.
            if (!Helper.CheckPermission(user.Permissions, MerchantRolePermission.HRM_ALLOW_EMPLOYEE_ACTIONS, user.IsTurnOnMerchantRole))
            {
                await MaterialDialogHelper.ShowWarningAsync("Bạn không có quyền truy cập tính năng này", "Thông báo");
                return;
            }
            var page = App.ServiceProvider?.GetRequiredService<NhanVienChamCongPage>();
            if (page != null)
            {
                page.Initialize(_navPageService);
                _navPageService.NavigateTo(page);
            }
        }

        private void NavigateToMaintenanceFeature(MaintenanceFeatureNavigationParameter parameter)
        {
            // The same parameter object is applied to the page and also passed along with the
            // navigation call.
            var page = App.ServiceProvider?.GetRequiredService<MaintenanceFeaturePage>();
            if (page != null)
            {
                page.ApplyParameter(parameter);
                _navPageService.NavigateTo(page, parameter);
            }
        }
    }
}
