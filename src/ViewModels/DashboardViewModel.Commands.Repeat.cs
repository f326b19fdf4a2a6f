/*
 * Holds the dashboard's per-platform connection display state and the commands bound to its menu
 * entries. Most commands forward to a Preview method with null, and the update commands only show
 * a dialog or hide the banner. Seven merchant-settings commands are gated by CanExecute methods
 * that read SelectedStoreData and LoadingMerchantStatus. Those buttons are therefore disabled
 * while no store with a storeID is selected, or while merchant status is loading.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Ralvelia.Views;
using Ralvelia.Core.Services;
using System;
using System.Windows.Threading;
using Ralvelia.Services;
using System.Threading.Tasks;
using System.Windows;
using Ralvelia.Core.Helpers;

namespace Ralvelia.ViewModels
{
    public partial class DashboardViewModel : ObservableObject
    {
        /// <summary>
        /// Unlike the other connection icon fields below, which start empty, this one starts with
        /// the value Minus.
        /// </summary>
        [ObservableProperty] private string _beFoodConnectionIcon = "Minus";

        /// <summary>
        /// Every platform starts as not connected (red) until a status check updates these three
        /// values together.
        /// </summary>
        [ObservableProperty] private string _xanhNgonConnectionText = "Chưa kết nối";
        [ObservableProperty] private string _xanhNgonConnectionColor = "Red";
        [ObservableProperty] private string _xanhNgonConnectionIcon = "";

        [ObservableProperty] private string _shopeeConnectionText = "Chưa kết nối";
        [ObservableProperty] private string _shopeeConnectionColor = "Red";
        [ObservableProperty] private string _shopeeConnectionIcon = "";

        [ObservableProperty] private string _tiktokShopConnectionText = "Chưa kết nối";
        [ObservableProperty] private string _tiktokShopConnectionColor = "Red";
        [ObservableProperty] private string _tiktokShopConnectionIcon = "";

        /// <summary>
        /// Every merchant-settings CanExecute reads this flag, so those commands report not
        /// executable while it is true. The toolkit's generated commands do not re-query CanExecute
        /// on their own, so a change here or to SelectedStoreData reaches the buttons only when
        /// NotifyCanExecuteChanged is raised on those commands.
        /// </summary>
        [ObservableProperty] private bool _loadingMerchantStatus = false;

        /// <summary>
        /// By default the toolkit's async command reports not executable while a run is in
        /// progress, so repeat clicks are ignored until the dialog call completes.
        /// </summary>
        [RelayCommand]
        private async Task ApplyUpdateAsync()
        {
            // This command does not download or apply anything. It only shows a dialog pointing
            // the user to the internal email for the update link.
            await ShowMissingViewMessageInAppDialogAsync("Chức năng cập nhật", "Vui lòng mở email nội bộ để lấy liên kết tải bản cập nhật mới.");
        }

        [RelayCommand]
        private void DismissUpdate()
        {
            // Clearing HasUpdate hides the banner through OnHasUpdateChanged. The status text
            // records that the notice was dismissed.
            HasUpdate = false;
            UpdateStatus = "Đã bỏ qua thông báo cập nhật.";
        }

        /// <summary>
        /// Back navigation is handed entirely to NavigateBackFromView; this command adds no checks
        /// of its own.
        /// </summary>
        [RelayCommand]
        private void NavigateBack() => NavigateBackFromView();

        /// <summary>
        /// Each navigation command passes null to its Preview method, the same as the other
        /// dashboard entries.
        /// </summary>
        [RelayCommand]
        private void NavigateToRestoStoreSettings() => PreviewRestoStoreSettings(null);

        // ==================== Nghiệp vụ ====================
        [RelayCommand]
        private void NavigateToMenuMaintenance() => PreviewMenuMaintenance(null);

        /// <summary>
        /// Command and Preview method names differ for several entries, as here, so trace a menu
        /// entry by the Preview method it calls rather than by its command name.
        /// </summary>
        [RelayCommand]
        private void NavigateToAddonGroupsMaintenance() => PreviewAddonMaintenance(null);

        [RelayCommand]
        private void NavigateToDiscountCodesMaintenance() => PreviewDiscountCodesMaintenance(null);

        [RelayCommand]
        private void NavigateToPromotionsMaintenance() => PreviewPromotionsMaintenance(null);

        [RelayCommand]
        private void NavigateToServiceTypesMaintenance() => PreviewServiceTypesMaintenance(null);

        [RelayCommand]
        private void NavigateToExpenseTypesMaintenance() => PreviewExpenseTypesMaintenance(null);

        // ==================== Doanh thu ====================
        [RelayCommand]
        private void NavigateToBaoCaoDoanhThu() => PreviewBaoCaoDoanhThu(null);

        [RelayCommand]
        private void NavigateToBaoCaoMonBanRa() => PreviewBaoCaoMonBanRa(null);

        [RelayCommand]
        private void NavigateToBaoCaoSoDoanhThu() => PreviewBaoCaoSoDoanhThu(null);

        // ==================== Tài khoản hệ thống ====================
        [RelayCommand]
        private void NavigateToEnterPinCodeCentral() => PreviewPinCodeCentralLogin(null);

        [RelayCommand]
        private void NavigateToChangeAdminPinCode() => PreviewAdminPinChange(null);

        /// <summary>
        /// The account commands carry no CanExecute, so they run whether or not a store is
        /// selected.
        /// </summary>
        [RelayCommand]
        private void NavigateToSwitchAccount() => PreviewSwitchAccount(null);

        [RelayCommand]
        private void NavigateToChangePassword() => PreviewPasswordChange(null);

        [RelayCommand]
        private void NavigateToCreateInternalAccount() => PreviewInternalAccountCreation(null);

        // ==================== Cài đặt hệ thống ====================
        [RelayCommand]
        private void NavigateToGeneralSettings() => PreviewGeneralSettings(null);

        /// <summary>
        /// The generated command's CanExecute calls the named method, so the button's enabled state
        /// follows that method's result each time it is re-queried.
        /// </summary>
        [RelayCommand(CanExecute = nameof(CanNavigateToGrabSettings))]
        private void NavigateToGrabSettings() => PreviewGrabMerchantSettings(null);

        /// <summary>
        /// Merchant settings are allowed only when a store is selected, it has a non-empty storeID,
        /// and merchant status is not loading. All seven merchant commands share this rule, so keep
        /// them in step.
        /// </summary>
        private bool CanNavigateToGrabSettings() => SelectedStoreData != null && !string.IsNullOrEmpty(SelectedStoreData.storeID) && !LoadingMerchantStatus;

        [RelayCommand(CanExecute = nameof(CanNavigateToSpfSettings))]
        private void NavigateToSpfSettings() => PreviewSpfMerchantSettings(null);

        /// <summary>
        /// Worked case for the shared rule: a store is selected but its storeID is empty, so the
        /// result is false even after loading has finished.
        /// </summary>
        private bool CanNavigateToSpfSettings() => SelectedStoreData != null && !string.IsNullOrEmpty(SelectedStoreData.storeID) && !LoadingMerchantStatus;

        [RelayCommand(CanExecute = nameof(CanNavigateToKDeliverySettings))]
        private void NavigateToKDeliverySettings() => PreviewKDeliveryMerchantSettings(null);

        private bool CanNavigateToKDeliverySettings() => SelectedStoreData != null && !string.IsNullOrEmpty(SelectedStoreData.storeID) && !LoadingMerchantStatus;

        [RelayCommand(CanExecute = nameof(CanNavigateToBefoodSettings))]
        private void NavigateToBefoodSettings() => PreviewBeFoodMerchantSettings(null);

        private bool CanNavigateToBefoodSettings() => SelectedStoreData != null && !string.IsNullOrEmpty(SelectedStoreData.storeID) && !LoadingMerchantStatus;

        [RelayCommand(CanExecute = nameof(CanNavigateToXanhSettings))]
        private void NavigateToXanhSettings() => PreviewXanhSmMerchantSettings(null);

        private bool CanNavigateToXanhSettings() => SelectedStoreData != null && !string.IsNullOrEmpty(SelectedStoreData.storeID) && !LoadingMerchantStatus;

        [RelayCommand(CanExecute = nameof(CanNavigateToShopeeSettings))]
        private void NavigateToShopeeSettings() => PreviewShopeeMartMerchantSettings(null);

        private bool CanNavigateToShopeeSettings() => SelectedStoreData != null && !string.IsNullOrEmpty(SelectedStoreData.storeID) && !LoadingMerchantStatus;

        [RelayCommand(CanExecute = nameof(CanNavigateToTiktokShopSettings))]
        private void NavigateToTiktokShopSettings() => PreviewTiktokShopMerchantSettings(null);

        /// <summary>
        /// Worked case: a store with a storeID is selected and LoadingMerchantStatus is true,
        /// giving false; once loading ends and the flag becomes false, the same store gives true.
        /// </summary>
        private bool CanNavigateToTiktokShopSettings() => SelectedStoreData != null && !string.IsNullOrEmpty(SelectedStoreData.storeID) && !LoadingMerchantStatus;

        // ==================== Trạm in Cấu hình máy in ====================
        [RelayCommand]
        private void NavigateToMainPrinterSettings() => PreviewMainPrinterSettings(null);

        /// <summary>
        /// The printer entries have no CanExecute, so they open even when no store is selected or
        /// merchant status is loading.
        /// </summary>
        [RelayCommand]
        private void NavigateToLabelPrinterSettings() => PreviewLabelPrinterSettings(null);

        [RelayCommand]
        private void NavigateToAdditionPrinterSettings() => PreviewAdditionPrinterSettings(null);
    }
}
