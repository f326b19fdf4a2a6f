/*
 * Holds part of the detail page's view model: visibility flags for the payment modal, the
 * cancel-order form, and commands that expand, open or print the loyalty, feedback and invoice QR
 * codes. Most flags are computed from other properties of the class, so the UI only sees them
 * change when their names are raised elsewhere. The loyalty and feedback print commands share the
 * IsPrintingQRCode busy flag, so only one QR print of either kind runs at a time. Printer settings
 * come from GlobalCurrentUserState.Instance, and failures are shown through ShowSnackbarMessage
 * rather than thrown.
 */
using Ralvelia.Models;
using Ralvelia.State;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>
        /// SetProperty notifies only when a different collection instance is assigned; adding or
        /// removing rows is reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<DishItemDisplayRow> OrderItemDisplays
        {
            get => _orderItemDisplays;
            set => SetProperty(ref _orderItemDisplays, value);
        }

        /// <summary>
        /// The success and failure flags never both hold; both are false while no result is shown
        /// or while the drawer is still opening.
        /// </summary>
        public bool CashDrawerSuccessVisible => ShowCashDrawerResult && !IsCashDrawerOpening && CashDrawerOpenedSuccessfully;
        public bool CashDrawerFailureVisible => ShowCashDrawerResult && !IsCashDrawerOpening && !CashDrawerOpenedSuccessfully;
        
        // Các cờ kiểm tra Segment hiện tại
        public bool IsCashPayment => PaymentSegmentIndex == 0;
        /// <summary>
        /// Segment 0 is cash, 1 is bank QR and 2 is other; any other index makes all three flags
        /// false.
        /// </summary>
        public bool IsQrBankPayment => PaymentSegmentIndex == 1;
        public bool IsOtherPayment => PaymentSegmentIndex == 2;

        /// <summary>
        /// ShowManualCompleteButton is a stored value, not computed, so this must be called after
        /// any of its inputs change. It becomes true only when the modal is open, no cash drawer
        /// result is shown, the bank QR segment (index 1) is active, a dynamic QR section is shown
        /// with a code, and the success icon is not yet displayed.
        /// </summary>
        private void RefreshPaymentModalManualCompleteButton()
        {
            ShowManualCompleteButton = IsPaymentModalVisible
                && !ShowCashDrawerResult
                && PaymentSegmentIndex == 1
                && ShowDynamicQrSection
                && HasDynamicQrCode
                && !ShowPaymentSuccessIcon;
        }
        
        /// <summary>
        /// A message of only whitespace counts as no message, which keeps the staff input visible.
        /// </summary>
        public bool HasConfirmCompleteMessage => !string.IsNullOrWhiteSpace(ConfirmCompleteMessage);

        // Khi có message: ẩn ô nhập staff; không có: hiện.
        public bool ShowManualCompleteStaffInput => !HasConfirmCompleteMessage;

        /// <summary>
        /// The validation hint appears only while the staff input is visible and its value is
        /// invalid.
        /// </summary>
        public bool ShowCompleteMerchantStaffValidation => ShowManualCompleteStaffInput && !IsCompleteMerchantStaffValid;

        /// <summary>Danh sách lý do hủy (ComboBox)</summary>
        public ObservableCollection<string> CancelReasonOptions
        {
            get => _cancelReasonOptions;
            set => SetProperty(ref _cancelReasonOptions, value);
        }

        /// <summary>Lý do hủy đang chọn trong ComboBox</summary>
        public string SelectedCancelReason
        {
            get => _selectedCancelReason;
            set
            {
                // SetProperty returns false when the same value is assigned again, so reselecting
                // the current reason triggers no notification and does not clear the form.
                if (SetProperty(ref _selectedCancelReason, value))
                {
                    OnPropertyChanged(nameof(ShowCustomCancelReason));
                    // Leaving the "Lý do khác" option clears the typed reason and its error, so
                    // stale text does not return if that option is picked again.
                    if (!ShowCustomCancelReason)
                    {
                        CustomCancelReason = string.Empty;
                        CustomCancelReasonError = false;
                    }
                }
            }
        }

        /// <summary>Nội dung lý do hủy khi chọn Lý do khác</summary>
        public string CustomCancelReason
        {
            get => _customCancelReason;
            set => SetProperty(ref _customCancelReason, value);
        }

        /// <summary>Tên nhân viên thực hiện hủy</summary>
        public string CancelEmployeeName
        {
            get => _cancelEmployeeName;
            set => SetProperty(ref _cancelEmployeeName, value);
        }

        /// <summary>Trạng thái lỗi của tên nhân viên</summary>
        public bool CancelEmployeeNameError
        {
            get => _cancelEmployeeNameError;
            set => SetProperty(ref _cancelEmployeeNameError, value);
        }

        /// <summary>Trạng thái lỗi lý do hủy khác</summary>
        public bool CustomCancelReasonError
        {
            get => _customCancelReasonError;
            set => SetProperty(ref _customCancelReasonError, value);
        }

        /// <summary>Đã chọn lý do khác thì hiện ô nhập lý do</summary>
        public bool ShowCustomCancelReason => SelectedCancelReason == "Lý do khác";

        public double DriverPlatformRatingValue
        {
            get => _driverPlatformRatingValueBacking;
            // Unlike the SetProperty-backed properties, this setter raises PropertyChanged on
            // every assignment, even when the value is unchanged.
            set
            {
                _driverPlatformRatingValueBacking = value;
                OnPropertyChanged(nameof(DriverPlatformRatingValue));
            }
        }

        private bool CanEditCompletedRestoOrderPaymentInApp { get; set; }

        [RelayCommand]
        private void ToggleLoyaltyQrExpanded()
        {
            IsLoyaltyQrExpanded = !IsLoyaltyQrExpanded;
        }

        [RelayCommand]
        private void OpenLoyaltyQrLink()
        {
            // A blank URL makes the command do nothing, with no message.
            if (string.IsNullOrWhiteSpace(LoyaltyQrUrl)) return;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                // If that fails, for example because no handler exists, the exception is caught
                // and reported.
                Process.Start(new ProcessStartInfo { FileName = LoyaltyQrUrl, UseShellExecute = true });
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể mở liên kết");
            }
        }

        [RelayCommand]
        private async Task PrintLoyaltyQrAsync()
        {
            // Returns silently if there is no printer service or order, or if a QR print is
            // already running.
            if (_printerService == null || MerchantOrderObj == null || IsPrintingQRCode) return;
            if (string.IsNullOrWhiteSpace(LoyaltyQrUrl)) return;

            var state = GlobalCurrentUserState.Instance;
            var printer = state.PrinterSetting;
            // A printer with an empty ip counts as not configured.
            if (printer == null || string.IsNullOrEmpty(printer.ip))
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in trước");
                return;
            }

            // This is set before the try block so the finally block always clears it, even when
            // printing throws.
            IsPrintingQRCode = true;
            try
            {
                // A null order id or customer name becomes an empty string, and the customer name
                // is trimmed.
                var loyalty = new QRLoyaltyInfo
                {
                    qrCode = LoyaltyQrUrl,
                    displayOrderId = MerchantOrderObj.displayOrderId ?? string.Empty,
                    totalAmount = LoyaltyTotalAmountText,
                    customerName = MerchantOrderObj.customer?.name?.Trim() ?? string.Empty
                };

                await _printerService.PrintQRLoyalty(printer, loyalty, state.AppSetings, state.User);
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Lỗi khi in QR");
            }
            finally
            {
                IsPrintingQRCode = false;
            }
        }

        [RelayCommand]
        private void ToggleInvoiceQrExpanded()
        {
            IsInvoiceQrExpanded = !IsInvoiceQrExpanded;
        }

        [RelayCommand]
        private void ToggleFeedbackExpanded()
        {
            IsFeedbackExpanded = !IsFeedbackExpanded;
        }

        [RelayCommand]
        private void OpenFeedbackQrLink()
        {
            if (string.IsNullOrWhiteSpace(FeedbackQrUrl)) return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = FeedbackQrUrl, UseShellExecute = true });
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể mở liên kết");
            }
        }

        [RelayCommand]
        private async Task PrintFeedbackQrAsync()
        {
            // Uses the same guards and shared busy flag as the loyalty print, so the two prints
            // cannot overlap.
            if (_printerService == null || MerchantOrderObj == null || IsPrintingQRCode) return;
            if (string.IsNullOrWhiteSpace(FeedbackQrUrl)) return;

            var state = GlobalCurrentUserState.Instance;
            var printer = state.PrinterSetting;
            if (printer == null || string.IsNullOrEmpty(printer.ip))
            {
                ShowSnackbarMessage("Vui lòng cài đặt máy in trước");
                return;
            }

            IsPrintingQRCode = true;
            try
            {
                // Only the URL is passed here; unlike the loyalty print, no order details are
                // included.
                var feedback = new QRFeedbackInfo { qrCode = FeedbackQrUrl };
                await _printerService.PrintQRFeedback(printer, feedback, state.AppSetings, state.User);
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Lỗi khi in QR");
            }
            finally
            {
                IsPrintingQRCode = false;
            }
        }
        
        [RelayCommand]
        private void OpenInvoiceQrLink()
        {
            // Opens the invoice link the same way as the loyalty and feedback links.
            if (string.IsNullOrWhiteSpace(InvoiceQrUrl)) return;
            try
            {
                Process.Start(new ProcessStartInfo { FileName = InvoiceQrUrl, UseShellExecute = true });
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể mở liên kết");
            }
        }

        /// <summary>
        /// The separator is non-empty only when the note is shown, so the UI can join text and note
        /// without leaving a stray separator.
        /// </summary>
        public string InvoiceQrValueDiffSeparator => ShowInvoiceQrValueDiffNote ? " · " : string.Empty;

        public string InvoiceQrValueDiffNote => ShowInvoiceQrValueDiffNote
            ? "Giá trị hóa đơn sẽ khác giá trị đơn hàng"
            : string.Empty;

        public bool CanSeeOrderPriceDetails
        {
            get => _canSeeOrderPriceDetails;
            set => SetProperty(ref _canSeeOrderPriceDetails, value);
        }

        /// <summary>
        /// Sau khi thao tác xong, true → Master chạy HandleBackFromDetail (tái tải danh sách/thống kê theo currentStatus).
        /// </summary>
        public bool ForceReloadOnBack { get; set; }
    }
}
