/*
 * Runs the dine-in payment dialog. The cashier picks cash, bank QR or another method, and the view
 * model saves the order and marks it complete through the dine-in and order services, then prints
 * and may open the cash drawer. Initialize must run before any command: it loads the working
 * order, clears the QR session fields and decides whether the QR segment uses a server-generated
 * dynamic QR or an offline VietQR. Creating a dynamic QR saves a draft, keeps its id and starts a
 * poll every 3000 ms that finalizes on its own once the order reads as paid. Manual and normal
 * confirmation also go through FinalizeCoreAsync, which the _isFinalizing flag keeps from running
 * twice at once. Many computed visibility properties have no backing field, so each generated
 * change handler re-raises the ones built on the value it watches.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MaterialDesignThemes.Wpf;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using static QRCoder.QRCodeGenerator;

namespace Ralvelia.ViewModels.DialogViewModels
{
    public partial class TaiQuanPaymentDialogVM : ObservableObject, IDisposable
    {
        /// <summary>
        /// Services are set once in the constructor. Saves and QR creation go through
        /// _dineInService; payment status and completion go through _orderService; bills and the
        /// cash drawer go through _printerService; labels go through _labelPrinterService.
        /// </summary>
        private readonly IDineInService _dineInService;
        private readonly IOrderService _orderService;
        private readonly IPrinterService _printerService;
        private readonly ILabelPrinterService _labelPrinterService;
        /// <summary>
        /// Cancellation source for the payment-status poll. GenerateDynamicQrAsync creates a new
        /// one for each QR, and StopPolling cancels, disposes and nulls it.
        /// </summary>
        private CancellationTokenSource? _pollingCts;
        /// <summary>
        /// Set by Dispose. The poll's success callback checks it so a disposed dialog does not
        /// start a finalization.
        /// </summary>
        private bool _disposed;

        /// <summary>True khi đang xử lý thanh toán — ngăn xử lý lặp.</summary>
        private bool _isFinalizing;
        /// <summary>
        /// Draft id returned by dynamic QR creation. FinalizeCoreAsync uses it as the saved order
        /// id only when called with useDraftIdFromQr true and this has a value.
        /// </summary>
        private long? _idDraftFromCreateQr;
        /// <summary>
        /// Holds the useDraftIdFromQr argument of a completion that failed for a support account,
        /// so ConfirmForceRenewCompleteAsync can retry with the same id choice.
        /// </summary>
        private bool _pendingUseDraftIdFromQrForConfirm;
        /// <summary>
        /// Becomes true once a dynamic QR has been created. It hides the primary confirm button,
        /// shows the manual complete button, and makes MarkOrderCompleteAsync refuse to finalize on
        /// the QR segment.
        /// </summary>
        private bool _hadDynamicQrSession;
        /// <summary>
        /// Order returned when the offline VietQR was created. PrintQRCodeReceiptAsync prints it as
        /// a full bill instead of a small QR receipt.
        /// </summary>
        private MerchantOrder? _merchantOrderFromQrOffline;
        /// <summary>
        /// Set after the offline QR bill has been printed. It turns off the automatic main and
        /// addition bill prints after completion, and makes the completion path call
        /// PrintAdditionForOrderAfterQrOfflineAsync instead.
        /// </summary>
        private bool _printedQrOffline;

        /// <summary>
        /// Amount due. Changing it updates RemainingAmountDisplay and the multi-payment panel total
        /// through OnTotalAmountChanged.
        /// </summary>
        [ObservableProperty] private decimal _totalAmount;
        /// <summary>0 Tiền mặt, 1 Chuyển khoản QR, 2 Khác.</summary>
        [ObservableProperty] private int _paymentSegmentIndex;
        /// <summary>
        /// Selected choice inside the other-payment segment. Helper.ToRestoPaymentMethodString
        /// turns it into the method string that is sent on both save and complete.
        /// </summary>
        [ObservableProperty] private OtherPaymentSubOption _otherPaymentSubOption;
        /// <summary>
        /// True when the QR segment shows an offline VietQR instead of a dynamic QR. Initialize
        /// sets it only when a VietQR account number is configured and dynamic QR is off.
        /// </summary>
        [ObservableProperty] private bool _isCardOfflineSegment;
        /// <summary>
        /// True during FinalizeCoreAsync. While it is set, the primary confirm is disabled and both
        /// cash-drawer result indicators stay hidden.
        /// </summary>
        [ObservableProperty] private bool _isBusy;
        /// <summary>
        /// This flag and the next one block re-entry into their QR creation command while its
        /// server call runs.
        /// </summary>
        [ObservableProperty] private bool _isGeneratingDynamicQr;
        [ObservableProperty] private bool _isGeneratingPaymentVietQr;
        /// <summary>
        /// True while a dynamic QR code is on screen. PrintQRCodeReceiptAsync prefers this code
        /// over the offline one.
        /// </summary>
        [ObservableProperty] private bool _hasDynamicQrCode;
        [ObservableProperty] private bool _hasPaymentVietQrCode;
        [ObservableProperty] private BitmapImage? _dynamicQrCodeImage;
        [ObservableProperty] private BitmapImage? _paymentVietQrCodeImage;
        /// <summary>
        /// Set when polling finds the order paid. It hides both the primary and the manual complete
        /// buttons.
        /// </summary>
        [ObservableProperty] private bool _showPaymentSuccessIcon;
        /// <summary>
        /// Visibility of the staff-name modal used for manual completion after a dynamic QR.
        /// </summary>
        [ObservableProperty] private bool _isManualCompleteModalVisible;
        /// <summary>
        /// Visibility of the force-renew confirmation shown to support accounts after a failed
        /// completion.
        /// </summary>
        [ObservableProperty] private bool _isConfirmCompleteModalVisible;
        [ObservableProperty] private bool _isPrintingQRCode;

        /// <summary>True: hiển thị kết quả mở ngăn kéo sau khi lưu đơn trả tiền mặt.</summary>
        [ObservableProperty] private bool _showCashDrawerResult;
        /// <summary>True khi mở được ngăn kéo tiền.</summary>
        [ObservableProperty] private bool _cashDrawerOpenedSuccessfully;

        /// <summary>
        /// Multi-channel payment only counts on the other-payment segment. When it is active,
        /// FinalizeCoreAsync sends MULTIPLE_METHOD with the panel's lines instead of a single
        /// method.
        /// </summary>
        public bool IsMultiPaymentActive => IsOtherPaymentSegment && MultiPayment.IsEnabled;

        /// <summary>Ẩn combo chọn Momo / Quẹt thẻ (API <c>OtherPaymentSubOption</c>) khi bật đa kênh — tránh lưu hai cách mâu thuẫn.</summary>
        public bool ShowOtherPaymentSubOptions => IsOtherPaymentSegment && !MultiPayment.IsEnabled;

        /// <summary>
        /// With multi-payment active, the panel must also report CanSubmit. Otherwise only IsBusy
        /// blocks confirmation.
        /// </summary>
        public bool IsPrimaryConfirmEnabled =>
            !IsBusy && (!IsMultiPaymentActive || MultiPayment.CanSubmit);

        /// <summary>
        /// Segment indexes are 0 for cash, 1 for bank QR and 2 for other. Many methods below branch
        /// on these raw values.
        /// </summary>
        public bool IsCashPayment => PaymentSegmentIndex == 0;
        public bool IsQrBankSegment => PaymentSegmentIndex == 1;
        public bool IsOtherPaymentSegment => PaymentSegmentIndex == 2;

        /// <summary>
        /// Needs the QR segment, a non-offline mode and dynamic QR enabled in the app settings.
        /// ShowRegisterDynamicQrHint is the same test with the setting off, so on the non-offline
        /// QR segment exactly one of the two is true.
        /// </summary>
        public bool ShowDynamicQrSection =>
            IsQrBankSegment && !IsCardOfflineSegment
            && Helper.IsAllowingDynamicQRPayment(GlobalCurrentUserState.Instance.AppSetings);

        /// <summary>
        /// Offline section also needs a VietQR configuration object present in the global state.
        /// </summary>
        public bool ShowVietQrOfflineSection =>
            IsQrBankSegment && IsCardOfflineSegment && GlobalCurrentUserState.Instance.VietQrConfiguration != null;

        public bool ShowRegisterDynamicQrHint =>
            IsQrBankSegment && !IsCardOfflineSegment
            && !Helper.IsAllowingDynamicQRPayment(GlobalCurrentUserState.Instance.AppSetings);

        /// <summary>
        /// Primary confirm is hidden after payment success, while the cash drawer result shows, and
        /// in the dynamic QR section once a QR was created, where ShowManualCompleteButton takes
        /// over.
        /// </summary>
        public bool ShowPrimaryConfirmButton =>
            !ShowPaymentSuccessIcon
            && ((!ShowDynamicQrSection || !_hadDynamicQrSession)
                && !ShowCashDrawerResult);

        /// <summary>
        /// Success and failure indicators are mutually exclusive. Both wait for IsBusy to clear,
        /// because FinalizeCoreAsync sets the drawer result while it is still busy.
        /// </summary>
        public bool CashDrawerSuccessVisible => ShowCashDrawerResult && !IsBusy && CashDrawerOpenedSuccessfully;

        public bool CashDrawerFailureVisible => ShowCashDrawerResult && !IsBusy && !CashDrawerOpenedSuccessfully;

        /// <summary>Hiện sau khi đã tạo mã QR động cho đến khi thanh toán xong — xác nhận hoàn thành thủ công tại đây.</summary>
        public bool ShowManualCompleteButton =>
            ShowDynamicQrSection && _hadDynamicQrSession && !ShowPaymentSuccessIcon
            && !ShowCashDrawerResult;

        /// <summary>
        /// Order being paid. Initialize sets it to the caller's draft object itself, and QR
        /// creation writes the id, orderId, QR code and payment method back onto that object.
        /// </summary>
        private RestoOrder _workingOrder = new RestoOrder();
        /// <summary>
        /// Raw offline VietQR text, kept so the QR can be printed after the image is built.
        /// </summary>
        private string _offlineVietQrPayload = string.Empty;
        [ObservableProperty] private string _remainingAmountDisplay = "0";
        /// <summary>
        /// Cash given is kept as text and re-parsed on every change for the change amount and
        /// suggestions. Initialize presets it to the total rounded up, so 125000.4 starts as
        /// "125001".
        /// </summary>
        [ObservableProperty] private string _customerGivingAmount = "0";
        /// <summary>
        /// Shows given minus total, or a dash when the given text does not parse.
        /// </summary>
        [ObservableProperty] private string _exchangeAmount = "0";
        [ObservableProperty] private bool _isCustomerGivingAmountValid = true;
        /// <summary>
        /// Label for the QR segment button, chosen in Initialize from the QR mode.
        /// </summary>
        [ObservableProperty] private string _cardPaymentOptionText = "CK đa năng";
        [ObservableProperty] private string _confirmCompleteMessage = string.Empty;
        /// <summary>
        /// Staff name sent as completeMerchantStaff on QR completions. It is filled from the
        /// signed-in staff name when the manual modal opens.
        /// </summary>
        [ObservableProperty] private string _completeMerchantStaff = string.Empty;
        [ObservableProperty] private bool _isCompleteMerchantStaffValid = true;

        /// <summary>Gợi ý số tiền khách đưa.</summary>
        [ObservableProperty] private ObservableCollection<string> _paymentSuggestedAmounts = new ObservableCollection<string>();

        /// <summary>Đa kênh — chỉ khi <see cref="PaymentSegmentIndex"/> = 2.</summary>
        public MultiPaymentMethodPanelVM MultiPayment { get; } = new MultiPaymentMethodPanelVM(null);

        /// <summary>
        /// Stores the services and subscribes to the multi-payment panel, so its IsEnabled and
        /// CanSubmit changes refresh the properties computed from them.
        /// </summary>
        public TaiQuanPaymentDialogVM(
            IDineInService dineInService,
            IOrderService orderService,
            IPrinterService printerService,
            ILabelPrinterService labelPrinterService)
        {
            _dineInService = dineInService;
            _orderService = orderService;
            _printerService = printerService;
            _labelPrinterService = labelPrinterService;

            MultiPayment.PropertyChanged += (_, e) =>
            {
                // Only these two panel properties feed the computed multi-payment properties, so
                // other panel changes are ignored.
                if (e.PropertyName is nameof(MultiPaymentMethodPanelVM.IsEnabled)
                    or nameof(MultiPaymentMethodPanelVM.CanSubmit))
                    RaiseMultiPaymentDependentProperties();
            };
        }

        /// <summary>
        /// Re-raises the properties computed from MultiPayment, since they have no generated
        /// notifications of their own.
        /// </summary>
        private void RaiseMultiPaymentDependentProperties()
        {
            OnPropertyChanged(nameof(IsMultiPaymentActive));
            OnPropertyChanged(nameof(ShowOtherPaymentSubOptions));
            OnPropertyChanged(nameof(IsPrimaryConfirmEnabled));
        }

        /// <summary>
        /// Prepares the dialog for one order. It sets the total, cash preset, segment, sub-option
        /// and multi-payment panel, picks the QR mode and label from global settings, clears the QR
        /// session fields and images, and hides the cash drawer result.
        /// </summary>
        public void Initialize(RestoOrder orderDraft, decimal totalAmount)
        {
            _workingOrder = orderDraft;
            TotalAmount = totalAmount;
            // N0 formats with the current culture's group separator and no decimals.
            RemainingAmountDisplay = totalAmount.ToString("N0", CultureInfo.CurrentCulture);
            // Rounds up so the preset cash covers a fractional total; a zero or negative total
            // starts at "0".
            CustomerGivingAmount = totalAmount <= 0 ? "0" : ((long)Math.Ceiling(totalAmount)).ToString();
            // Setting index 0 also turns multi-payment off through OnPaymentSegmentIndexChanged.
            // Reset and SetTotal then align the panel with the new total.
            PaymentSegmentIndex = 0;
            OtherPaymentSubOption = OtherPaymentSubOption.Momo;
            MultiPayment.Reset();
            MultiPayment.SetTotal(totalAmount);

            var g = GlobalCurrentUserState.Instance;
            var settings = g.AppSetings;
            var vietQrConfig = g.VietQrConfiguration;

            bool isAllowingDynamicQR = Helper.IsAllowingDynamicQRPayment(settings);
            // Offline VietQR applies only with a configured account number and dynamic QR
            // disabled, so the two QR modes never both apply.
            bool isConfigVietQr = vietQrConfig != null && !string.IsNullOrEmpty(vietQrConfig.accountNo) && !isAllowingDynamicQR;

            // This setter re-raises the segment-dependent properties through
            // OnIsCardOfflineSegmentChanged.
            IsCardOfflineSegment = isConfigVietQr;
            // Ưu tiên QR động (VNPAY/ZaloPay/VietQR theo cài đặt) để không lẫn với VietQR offline.
            CardPaymentOptionText = isAllowingDynamicQR
                ? "CK đa năng"
                : isConfigVietQr ? "Chuyển khoản" : "Thẻ / Chuyển khoản";

            // Clears the previous QR session so a new order does not reuse a draft id, offline
            // payload, offline order or printed flag.
            _hadDynamicQrSession = false;
            _idDraftFromCreateQr = null;
            _offlineVietQrPayload = string.Empty;
            _merchantOrderFromQrOffline = null;
            _printedQrOffline = false;
            DynamicQrCodeImage = null;
            PaymentVietQrCodeImage = null;

            // Suggestions and change depend on CustomerGivingAmount and TotalAmount, so they run
            // after both are assigned.
            RefreshSuggestedAmounts();
            RefreshExchange();
            // Raised explicitly because a generated setter raises nothing when the value is
            // unchanged, for example when the segment is already 0.
            RaisePaymentSegmentDependentProperties();
            ShowCashDrawerResult = false;
            CashDrawerOpenedSuccessfully = false;
        }

        /// <summary>
        /// Re-raises every property computed from the segment index or the offline flag. The
        /// multi-payment properties are included because they also depend on the segment.
        /// </summary>
        private void RaisePaymentSegmentDependentProperties()
        {
            OnPropertyChanged(nameof(IsCashPayment));
            OnPropertyChanged(nameof(IsQrBankSegment));
            OnPropertyChanged(nameof(IsOtherPaymentSegment));
            OnPropertyChanged(nameof(ShowDynamicQrSection));
            OnPropertyChanged(nameof(ShowVietQrOfflineSection));
            OnPropertyChanged(nameof(ShowRegisterDynamicQrHint));
            OnPropertyChanged(nameof(ShowPrimaryConfirmButton));
            OnPropertyChanged(nameof(ShowManualCompleteButton));
            RaiseMultiPaymentDependentProperties();
        }

        /// <summary>
        /// Keeps the display text and the multi-payment total in step with every later change of
        /// TotalAmount.
        /// </summary>
        partial void OnTotalAmountChanged(decimal value)
        {
            RemainingAmountDisplay = value.ToString("N0", CultureInfo.CurrentCulture);
            MultiPayment.SetTotal(value);
        }

        /// <summary>
        /// Each edit of the given amount recomputes both the suggestion list and the change.
        /// </summary>
        partial void OnCustomerGivingAmountChanged(string value)
        {
            RefreshSuggestedAmounts();
            RefreshExchange();
        }

        /// <summary>
        /// Leaving the other segment turns multi-payment off, so its lines cannot carry into a cash
        /// or QR payment.
        /// </summary>
        partial void OnPaymentSegmentIndexChanged(int value)
        {
            if (value != 2)
                MultiPayment.IsEnabled = false;
            RaisePaymentSegmentDependentProperties();
        }

        /// <summary>
        /// The four selection flags are computed from the sub-option and need raising by hand.
        /// </summary>
        partial void OnOtherPaymentSubOptionChanged(OtherPaymentSubOption value)
        {
            OnPropertyChanged(nameof(IsOtherPaymentMomoSelected));
            OnPropertyChanged(nameof(IsOtherPaymentCardScanningSelected));
            OnPropertyChanged(nameof(IsOtherPaymentGrabVoucherSelected));
            OnPropertyChanged(nameof(IsOtherPaymentPayLaterSelected));
        }

        partial void OnIsCardOfflineSegmentChanged(bool value) => RaisePaymentSegmentDependentProperties();

        /// <summary>
        /// IsBusy gates both the confirm button and the drawer result indicators.
        /// </summary>
        partial void OnIsBusyChanged(bool value)
        {
            OnPropertyChanged(nameof(IsPrimaryConfirmEnabled));
            OnPropertyChanged(nameof(CashDrawerSuccessVisible));
            OnPropertyChanged(nameof(CashDrawerFailureVisible));
        }

        partial void OnHasDynamicQrCodeChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowPrimaryConfirmButton));
            OnPropertyChanged(nameof(ShowManualCompleteButton));
        }

        partial void OnShowPaymentSuccessIconChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowPrimaryConfirmButton));
            OnPropertyChanged(nameof(ShowManualCompleteButton));
        }

        /// <summary>
        /// The drawer result both hides the confirm buttons and drives the two indicators.
        /// </summary>
        partial void OnShowCashDrawerResultChanged(bool value)
        {
            OnPropertyChanged(nameof(ShowPrimaryConfirmButton));
            OnPropertyChanged(nameof(ShowManualCompleteButton));
            OnPropertyChanged(nameof(CashDrawerSuccessVisible));
            OnPropertyChanged(nameof(CashDrawerFailureVisible));
        }

        partial void OnCashDrawerOpenedSuccessfullyChanged(bool value)
        {
            OnPropertyChanged(nameof(CashDrawerSuccessVisible));
            OnPropertyChanged(nameof(CashDrawerFailureVisible));
        }

        /// <summary>
        /// Change is given minus TotalAmount and is negative when the cash is short. For example,
        /// given 150000 on a total of 125000 yields 25000 formatted with group separators.
        /// </summary>
        private void RefreshExchange()
        {
            if (decimal.TryParse(CustomerGivingAmount, out var g))
                ExchangeAmount = (g - TotalAmount).ToString("#,##0");
            else
                ExchangeAmount = "—";
        }

        /// <summary>
        /// Suggestions come from the typed amount when it parses as positive. Otherwise they come
        /// from the total, or from 1 when the total is not positive. Each suggestion is truncated
        /// to a whole number, and assigning a new collection raises the property change.
        /// </summary>
        private void RefreshSuggestedAmounts()
        {
            if (decimal.TryParse(CustomerGivingAmount, out var given) && given > 0)
            {
                PaymentSuggestedAmounts = new ObservableCollection<string>(
                    Helper.SuggestAmounts(given).Select(a => ((long)a).ToString()));
            }
            else
            {
                PaymentSuggestedAmounts = new ObservableCollection<string>(
                    Helper.SuggestAmounts(TotalAmount <= 0 ? 1 : TotalAmount).Select(a => ((long)a).ToString()));
            }
        }

        /// <summary>
        /// Replaces the given amount, for example from a suggestion, and clears the invalid flag.
        /// The change handler then refreshes the change and suggestions.
        /// </summary>
        [RelayCommand]
        private void SetPaymentGivingAmount(string? amount)
        {
            CustomerGivingAmount = amount;
            IsCustomerGivingAmountValid = true;
        }

        /// <summary>
        /// Appends typed digits to the current text, so a preset of "125000" followed by "0"
        /// becomes "1250000". A null input appends nothing.
        /// </summary>
        [RelayCommand]
        private void AppendPaymentDigits(string? digits)
        {
            CustomerGivingAmount = CustomerGivingAmount + (digits ?? string.Empty);
            IsCustomerGivingAmountValid = true;
        }

        /// <summary>
        /// Segment commands only set the index; OnPaymentSegmentIndexChanged does the rest.
        /// </summary>
        [RelayCommand]
        private void SelectCashPayment() => PaymentSegmentIndex = 0;

        [RelayCommand]
        private void SelectQrBankPayment() => PaymentSegmentIndex = 1;

        [RelayCommand]
        private void SelectOtherPayment() => PaymentSegmentIndex = 2;

        /// <summary>
        /// Sub-option commands. OnOtherPaymentSubOptionChanged re-raises the matching
        /// IsOtherPayment...Selected flags below.
        /// </summary>
        [RelayCommand]
        private void SelectMomoOtherPayment() => OtherPaymentSubOption = OtherPaymentSubOption.Momo;

        [RelayCommand]
        private void SelectCardScanOtherPayment() => OtherPaymentSubOption = OtherPaymentSubOption.CardScanning;

        [RelayCommand]
        private void SelectGrabVoucherOtherPayment() => OtherPaymentSubOption = OtherPaymentSubOption.GrabVoucher;

        [RelayCommand]
        private void SelectPayLaterOtherPayment() => OtherPaymentSubOption = OtherPaymentSubOption.PayLater;

        public bool IsOtherPaymentGrabVoucherSelected => OtherPaymentSubOption == OtherPaymentSubOption.GrabVoucher;
        public bool IsOtherPaymentMomoSelected => OtherPaymentSubOption == OtherPaymentSubOption.Momo;
        public bool IsOtherPaymentCardScanningSelected => OtherPaymentSubOption == OtherPaymentSubOption.CardScanning;
        public bool IsOtherPaymentPayLaterSelected => OtherPaymentSubOption == OtherPaymentSubOption.PayLater;

        /// <summary>Đóng popup — giống hủy dialog.</summary>
        [RelayCommand]
        private void ClosePaymentModal() => Cancel();

        /// <summary>Thanh toán thành công.</summary>
        public bool IsPaymentCompleted { get; private set; }

        /// <summary>Đóng dialog sau khi hiển thị kết quả mở ngăn kéo tiền.</summary>
        [RelayCommand]
        private void CompleteCashDrawerPayment()
        {
            // The order was already completed by FinalizeCoreAsync. This only clears the drawer
            // result and closes the dialog with result true.
            ShowCashDrawerResult = false;
            CashDrawerOpenedSuccessfully = false;
            IsPaymentCompleted = true;
            DialogHost.CloseDialogCommand.Execute(true, null);
        }

        [RelayCommand]
        private void Cancel()
        {
            // Stops polling before closing, so a payment detected later cannot start a
            // finalization for a dismissed dialog.
            StopPolling();
            DialogHost.CloseDialogCommand.Execute(false, null);
        }

        /// <summary>
        /// Primary confirm, which validates by segment before calling FinalizeCoreAsync. Cash needs
        /// a parseable given amount, and other finalizes directly. The QR segment refuses once a
        /// dynamic QR exists, leaving completion to polling or the manual path; otherwise it passes
        /// HasPaymentVietQrCode as useDraftIdFromQr.
        /// </summary>
        [RelayCommand]
        private async Task MarkOrderCompleteAsync()
        {
            // Ignores presses while a finalization is running.
            if (_isFinalizing || IsBusy) return;

            var state = GlobalCurrentUserState.Instance;

            if (PaymentSegmentIndex == 0)
            {
                // Empty or unparseable cash marks the field invalid and warns without saving
                // anything.
                if (string.IsNullOrWhiteSpace(CustomerGivingAmount) ||
                    !decimal.TryParse(CustomerGivingAmount, out _))
                {
                    IsCustomerGivingAmountValid = false;
                    await MaterialDialogHelper.ShowWarningAsync(
                        "Vui lòng nhập số tiền khách đưa",
                        "Thanh toán");
                    return;
                }

                IsCustomerGivingAmountValid = true;
                await FinalizeCoreAsync(false, false);
                return;
            }

            if (PaymentSegmentIndex == 2)
            {
                await FinalizeCoreAsync(false, false);
                return;
            }

            // After a dynamic QR, completion must come from the poll or from manual completion
            // with a staff name.
            if (!IsCardOfflineSegment && _hadDynamicQrSession)
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Đã tạo QR thanh toán: vui lòng đợi xác nhận thanh toán, hoặc dùng \"Hoàn thành thủ công\".",
                    "Thanh toán");
                return;
            }

            await FinalizeCoreAsync(HasPaymentVietQrCode, false);
        }

        /// <summary>
        /// Asks the server to create a payment QR for the working order, merges the returned id,
        /// orderId and QR text, shows the image and restarts polling. It falls back to TRANSFER
        /// when the settings name no dynamic method.
        /// </summary>
        [RelayCommand]
        private async Task GenerateDynamicQrAsync()
        {
            if (IsBusy || IsGeneratingDynamicQr) return;

            var state = GlobalCurrentUserState.Instance;
            if (!Helper.IsAllowingDynamicQRPayment(state.AppSetings))
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Chưa bật thanh toán QR động (VNPAY/ZaloPay/VietQR) trong cài đặt.",
                    "Thanh toán");
                return;
            }

            var dynMethod = Helper.GetDynamicQrPaymentMethod(state.AppSetings);
            if (string.IsNullOrEmpty(dynMethod))
            {
                dynMethod = RestoPaymentMethod.TRANSFER.ToString();
            }

            // The method is written onto the working order itself, so a later non-offline QR save
            // in FinalizeCoreAsync reuses it.
            _workingOrder.restoPaymentMethod = dynMethod;
            // Clears any offline image so only one QR is shown.
            PaymentVietQrCodeImage = null;

            IsGeneratingDynamicQr = true;
            try
            {
                var result = await _dineInService.SaveRestoOrderV3CreateQrAsync(_workingOrder);
                // A result without an orderId is treated as failure, and the session flag stays
                // unset.
                if (result == null || string.IsNullOrEmpty(result.orderId))
                {
                    await MaterialDialogHelper.ShowWarningAsync(
                        "Không thể tạo mã thanh toán QR.",
                        "Thanh toán");
                    return;
                }

                MergeRestoOrderAfterCreateQr(result);

                // Marked before checking the QR text, so the session counts as started even if no
                // code came back and HasDynamicQrCode stays false.
                _hadDynamicQrSession = true;
                HasDynamicQrCode = !string.IsNullOrEmpty(_workingOrder.restoPaymentQrCode);
                DynamicQrCodeImage = GenerateQrBitmapImage(_workingOrder.restoPaymentQrCode);
                // _hadDynamicQrSession is a plain field, so the buttons built on it are raised by
                // hand.
                OnPropertyChanged(nameof(ShowPrimaryConfirmButton));
                OnPropertyChanged(nameof(ShowManualCompleteButton));

                // Cancels any earlier poll before starting one for the new order. The task is not
                // awaited, so the command returns while polling continues.
                StopPolling();
                _pollingCts = new CancellationTokenSource();
                _ = PollPaymentStatusAsync(_pollingCts.Token);
            }
            finally
            {
                // Runs on every exit, including the failure return above.
                IsGeneratingDynamicQr = false;
            }
        }

        /// <summary>Gán lại <c>order.id</c> của đơn nháp cần hoàn thành — chỉ các luồng QR sau SaveRestoOrderV3.</summary>
        private void MergeRestoOrderAfterCreateQr(RestoOrder result)
        {
            // Copies only the fields the server filled. A response without an id keeps the current
            // id and leaves _idDraftFromCreateQr unchanged.
            if (result.id.HasValue)
            {
                _workingOrder.id = result.id;
                _idDraftFromCreateQr = result.id;
            }

            if (!string.IsNullOrEmpty(result.orderId))
            {
                _workingOrder.orderId = result.orderId;
            }

            if (!string.IsNullOrEmpty(result.restoPaymentQrCode))
            {
                _workingOrder.restoPaymentQrCode = result.restoPaymentQrCode;
            }
        }

        /// <summary>
        /// Checks the payment status every 3000 ms until it is cancelled or sees the order paid. On
        /// paid, it moves to the UI dispatcher, shows the success icon, clears the QR, stops
        /// polling and finalizes with the draft id.
        /// </summary>
        private async Task PollPaymentStatusAsync(CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The delay is where cancellation takes effect; StopPolling ends the loop
                    // here.
                    await Task.Delay(3000, token);
                }
                catch (TaskCanceledException)
                {
                    break;
                }

                // A round without an orderId is skipped rather than ending the poll.
                if (string.IsNullOrEmpty(_workingOrder.orderId))
                    continue;

                var orderInfo = await _orderService.GetOrderPaymentStatusAsync(_workingOrder.orderId);
                if (orderInfo != null && Helper.IsAlreadyPaid(orderInfo.restoPaymentStatus))
                {
                    // UI-bound properties and FinalizeCoreAsync are touched only inside the
                    // dispatcher call.
                    await Application.Current.Dispatcher.InvokeAsync(async () =>
                    {
                        ShowPaymentSuccessIcon = true;
                        HasDynamicQrCode = false;
                        DynamicQrCodeImage = null;
                        OnPropertyChanged(nameof(ShowManualCompleteButton));
                        // Cancels this loop's own token; the break below leaves the loop in any
                        // case.
                        StopPolling();
                        await Task.Delay(100);
                        // Skips finalizing if another finalization is running or the dialog was
                        // disposed during the wait.
                        if (!_isFinalizing && !_disposed)
                            await FinalizeCoreAsync(true, false);
                    });
                    break;
                }
            }
        }

        /// <summary>
        /// Saves the order through SaveRestoOrderV4WithQrAsync with TRANSFER to get an offline
        /// VietQR code. It keeps the returned order for printing and refreshes the working order id
        /// from the server.
        /// </summary>
        [RelayCommand]
        private async Task GeneratePaymentVietQrAsync()
        {
            if (IsBusy || IsGeneratingPaymentVietQr) return;

            var g = GlobalCurrentUserState.Instance;
            if (g.VietQrConfiguration == null)
            {
                await MaterialDialogHelper.ShowWarningAsync("Chưa cấu hình VietQR.", "Thanh toán");
                return;
            }

            _workingOrder.restoPaymentMethod = RestoPaymentMethod.TRANSFER.ToString();

            // Clears any dynamic QR image so only one QR is shown.
            DynamicQrCodeImage = null;

            IsGeneratingPaymentVietQr = true;
            try
            {
                var saved = await _dineInService.SaveRestoOrderV4WithQrAsync(_workingOrder);
                if (saved == null || string.IsNullOrEmpty(saved.orderId))
                {
                    await MaterialDialogHelper.ShowWarningAsync("Không thể tạo mã thanh toán QR offline.", "Thanh toán");
                    return;
                }

                if (!string.IsNullOrEmpty(saved.orderId))
                {
                    _workingOrder.orderId = saved.orderId;
                }

                // Kept so PrintQRCodeReceiptAsync can print this saved order as a full bill.
                _merchantOrderFromQrOffline = saved;

                // Reloads the order by orderId to pick up its numeric id. Failures are swallowed,
                // so the QR still shows.
                await TryMergeRestoOrderIdAsync(saved.orderId);

                // An empty code leaves HasPaymentVietQrCode false. The confirm path then passes
                // false, and printing finds no offline code.
                if (!string.IsNullOrWhiteSpace(saved.vietQRCode))
                {
                    _offlineVietQrPayload = saved.vietQRCode;
                    HasPaymentVietQrCode = true;
                    PaymentVietQrCodeImage = GenerateQrBitmapImage(saved.vietQRCode);
                }
                else
                {
                    await MaterialDialogHelper.ShowWarningAsync("Máy chủ không trả mã VietQR.", "Thanh toán");
                }
            }
            finally
            {
                IsGeneratingPaymentVietQr = false;
            }
        }
        /// <summary>
        /// In mã QR trực tiếp ra máy in
        /// </summary>
        [RelayCommand]
        private async Task PrintQRCodeReceiptAsync()
        {
            // Prints the current QR. For an offline VietQR with a saved order, it prints the full
            // bill the configured number of times and sets _printedQrOffline. Otherwise it sends a
            // small QR receipt with the order id and amount.
            if (IsPrintingQRCode) return;

            var state = GlobalCurrentUserState.Instance;

            var printerSetting = state.PrinterSetting;
            // The main printer needs an IP before anything is printed.
            if (printerSetting == null || string.IsNullOrEmpty(printerSetting.ip))
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Vui lòng cài đặt máy in trước",
                    "Thanh toán");
                return;
            }

            string qrCode = string.Empty;
            bool isDynamic = false;

            // Dynamic code wins when both flags are set.
            if (HasDynamicQrCode && !string.IsNullOrWhiteSpace(_workingOrder.restoPaymentQrCode))
            {
                qrCode = _workingOrder.restoPaymentQrCode!;
                isDynamic = true;
            }
            else if (HasPaymentVietQrCode && !string.IsNullOrWhiteSpace(_offlineVietQrPayload))
            {
                qrCode = _offlineVietQrPayload;
                isDynamic = false;
            }

            if (string.IsNullOrEmpty(qrCode))
            {
                await MaterialDialogHelper.ShowWarningAsync(
                    "Chưa có mã QR để in",
                    "Thanh toán");
                return;
            }

            IsPrintingQRCode = true;
            try
            {
                // Offline order path. The dynamic code, or an offline code without a saved order,
                // falls through to the QR receipt.
                if (!isDynamic && _merchantOrderFromQrOffline != null)
                {
                    var orderToPrint = _merchantOrderFromQrOffline;
                    if (string.IsNullOrWhiteSpace(orderToPrint.vietQRCode))
                    {
                        // The saved order may lack the code, so the payload from creation is
                        // written onto that same object for the printed bill.
                        orderToPrint.vietQRCode = _offlineVietQrPayload;
                    }

                    var printerOption = new PrinterOption
                    {
                        restoDishConfigurations = state.RestoDishConfigurations?.ToList(),
                        restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto
                    };

                    // Copy count defaults to 1, and non-positive counts become 1. For example,
                    // numberPrintedBills 3 with waitTimeBetweenBills 0 prints three bills 800 ms
                    // apart.
                    int numberOfBills = printerSetting.numberPrintedBills ?? 1;
                    if (numberOfBills <= 0)
                        numberOfBills = 1;

                    int delayBetweenBills = printerSetting.waitTimeBetweenBills ?? 0;
                    if (delayBetweenBills <= 0)
                        delayBetweenBills = 800;

                    for (int i = 0; i < numberOfBills; i++)
                    {
                        // The wait only falls between copies, never before the first.
                        if (i > 0)
                            await Task.Delay(delayBetweenBills);

                        await _printerService.PrintOrder(
                            printerSetting,
                            orderToPrint,
                            printerOption,
                            state.AppSetings,
                            state.User);
                    }

                    // Set after all copies are sent. The completion path reads it to avoid
                    // printing the bill again.
                    _printedQrOffline = true;
                    return;
                }

                // orderId fills both id fields. The amount uses the vi-VN N0 pattern whatever the
                // current culture is.
                var receiptInfo = new QRReceiptInfo
                {
                    orderId = _workingOrder.orderId,
                    displayOrderId = _workingOrder.orderId,
                    qrCode = qrCode,
                    isDynamicQr = isDynamic,
                    totalAmount = TotalAmount.ToString("N0", new CultureInfo("vi-VN"))
                };

                await _printerService.PrintQRCode(
                    printerSetting,
                    receiptInfo,
                    state.AppSetings,
                    state.User);
            }
            catch (Exception)
            {
                // Any print failure becomes one warning; the printing flag is cleared in finally
                // either way.
                await MaterialDialogHelper.ShowWarningAsync(
                    "Lỗi khi in QR",
                    "Thanh toán");
            }
            finally
            {
                IsPrintingQRCode = false;
            }
        }

        [RelayCommand]
        private void OpenManualCompleteModal()
        {
            // Prefills the signed-in staff name, or an empty string when there is none.
            CompleteMerchantStaff = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            IsCompleteMerchantStaffValid = true;
            IsManualCompleteModalVisible = true;
        }

        [RelayCommand]
        private void CloseManualCompleteModal()
        {
            IsManualCompleteModalVisible = false;
        }

        [RelayCommand]
        private void CloseConfirmCompleteModal()
        {
            // Dismissing clears the stored draft flag, so a later confirmation cannot reuse it.
            ConfirmCompleteMessage = string.Empty;
            IsConfirmCompleteModalVisible = false;
            _pendingUseDraftIdFromQrForConfirm = false;
        }

        [RelayCommand]
        private async Task ConfirmForceRenewCompleteAsync()
        {
            // Retry for support accounts after a failed completion. It reads the stored draft flag
            // before clearing it, then finalizes with forceRenewSubscriptions true.
            var useDraft = _pendingUseDraftIdFromQrForConfirm;
            ConfirmCompleteMessage = string.Empty;
            IsConfirmCompleteModalVisible = false;
            _pendingUseDraftIdFromQrForConfirm = false;
            await FinalizeCoreAsync(useDraft, forceRenewSubscriptions: true);
        }

        /// <summary>Hoàn thành thủ công khi dùng VNPAY/ZaloPay/VietQR động (sau khi đã tạo QR).</summary>
        [RelayCommand]
        private async Task ConfirmManualCompleteAsync()
        {
            // Staff name is required. When it is blank, the modal stays open with the invalid flag
            // set.
            if (string.IsNullOrWhiteSpace(CompleteMerchantStaff))
            {
                IsCompleteMerchantStaffValid = false;
                return;
            }

            IsCompleteMerchantStaffValid = true;
            IsManualCompleteModalVisible = false;
            // Manual completion asks for the draft id from QR creation, which is used whenever one
            // was stored.
            await FinalizeCoreAsync(true);
        }

        /// <summary>
        /// Central completion path for every route. It checks multi-payment lines, saves a copy of
        /// the working order with the segment's payment method, then sends a complete request for
        /// the saved orderId. On success it either runs the cash drawer flow or closes and prints
        /// in the background; on failure, support accounts get a retry modal and others get a
        /// warning.
        /// </summary>
        private async Task FinalizeCoreAsync(bool useDraftIdFromQr, bool forceRenewSubscriptions = false)
        {
            // Re-entry guard. The flag is set only after validation, so a multi-payment error can
            // be corrected and confirmed again.
            if (_isFinalizing) return;

            List<RestoOrderPaymentMethod>? multiPaymentLines = null;
            if (IsMultiPaymentActive)
            {
                // Invalid lines show the panel's error message, and nothing is saved.
                if (!MultiPayment.TryGetLines(out var mpBuild, out var mpErr))
                {
                    await MaterialDialogHelper.ShowWarningAsync(mpErr!, "Thanh toán");
                    return;
                }

                multiPaymentLines = mpBuild;
            }

            // Both flags are cleared in finally on every exit, including the early returns below.
            _isFinalizing = true;
            IsBusy = true;
            try
            {
                var state = GlobalCurrentUserState.Instance;

                // Saves a copy so the segment-specific fields below do not change the working
                // order.
                var forSave = CloneOrderForSave();
                // Method by segment: cash sends none, and other sends the sub-option string.
                // Offline QR sends TRANSFER, and dynamic QR keeps the method set when the QR was
                // created.
                forSave.restoPaymentMethod =
                    PaymentSegmentIndex == 0 ? null
                    : PaymentSegmentIndex == 2 ? Helper.ToRestoPaymentMethodString(OtherPaymentSubOption)
                    : IsCardOfflineSegment ? RestoPaymentMethod.TRANSFER.ToString()
                    : _workingOrder.restoPaymentMethod;
                // Uses the QR draft id only when asked and one exists. Otherwise it uses the
                // working order id, which QR creation or TryMergeRestoOrderIdAsync may have
                // updated.
                forSave.id = useDraftIdFromQr && _idDraftFromCreateQr.HasValue
                    ? _idDraftFromCreateQr
                    : _workingOrder.id;

                // When the non-offline QR segment carries no method, for example because no
                // dynamic QR was created, TRANSFER is used.
                if (PaymentSegmentIndex == 1 && !IsCardOfflineSegment && string.IsNullOrEmpty(forSave.restoPaymentMethod))
                {
                    forSave.restoPaymentMethod = RestoPaymentMethod.TRANSFER.ToString();
                }

                // Multi-payment overrides whatever single method was chosen above.
                if (multiPaymentLines != null)
                {
                    forSave.restoPaymentMethod = RestoPaymentMethod.MULTIPLE_METHOD.ToString();
                    forSave.restoOrderPaymentMethods = multiPaymentLines;
                }

                // The same V4 save is used for every segment.
                var savedOrder = await _dineInService.SaveRestoOrderV4WithQrAsync(forSave);
                if (savedOrder == null || string.IsNullOrEmpty(savedOrder.orderId))
                {
                    await MaterialDialogHelper.ShowWarningAsync(
                        "Không thể lưu đơn thanh toán. Vui lòng thử lại.",
                        "Thanh toán");
                    return;
                }

                // The typed staff name is used only on the QR segment after a dynamic or offline
                // QR was shown; otherwise the signed-in staff name is used.
                var defaultStaffName = state.StaffName ?? string.Empty;
                var completeStaff =
                    PaymentSegmentIndex == 1
                    && (_hadDynamicQrSession || HasPaymentVietQrCode)
                    && !string.IsNullOrWhiteSpace(CompleteMerchantStaff)
                        ? CompleteMerchantStaff.Trim()
                        : defaultStaffName;

                // Cash is sent as RESTO_CASH with the given amount; every other segment is sent as
                // RESTO_CARD. For QR, the saved order's payment method is used, falling back to
                // TRANSFER.
                var completeReq = new RestoOrderCompleteRequest
                {
                    orderId = savedOrder.orderId,
                    restoPaymentType = PaymentSegmentIndex == 0
                        ? RestoPaymentType.RESTO_CASH.ToString()
                        : RestoPaymentType.RESTO_CARD.ToString(),
                    customerGivingAmount = PaymentSegmentIndex == 0
                        ? float.Parse(CustomerGivingAmount, CultureInfo.InvariantCulture)
                        : null,
                    restoPaymentMethod = PaymentSegmentIndex switch
                    {
                        0 => null,
                        2 => Helper.ToRestoPaymentMethodString(OtherPaymentSubOption),
                        _ => savedOrder.paymentMethod?.ToString()
                            ?? RestoPaymentMethod.TRANSFER.ToString()
                    },
                    completeMerchantStaff = completeStaff,
                    forceRenewSubscriptions = forceRenewSubscriptions
                };

                if (multiPaymentLines != null)
                {
                    completeReq.restoPaymentMethod = RestoPaymentMethod.MULTIPLE_METHOD.ToString();
                    completeReq.restoOrderPaymentMethods = multiPaymentLines;
                }

                var result = await _orderService.MarkOrderCompleteAsync(completeReq);
                // A success flag without a returned order is treated as a failure.
                if (result?.success == true && result.order != null)
                {
                    StopPolling();

                    // Cash with a drawer-enabled printer keeps the dialog open. It prints first,
                    // waits for the LAN printer, then opens the drawer and shows the result until
                    // CompleteCashDrawerPayment closes the dialog.
                    if (PaymentSegmentIndex == 0 && HelperForPrinter.ExistAllowOpenCashDrawer(state.PrinterSetting, state.AdditionPrinterSettings))
                    {
                        // Completion is recorded before printing, so the order counts as paid
                        // whatever the printing and drawer steps do.
                        IsPaymentCompleted = true;

                        ShowCashDrawerResult = true;
                        CashDrawerOpenedSuccessfully = false;
                        try
                        {
                            var finishedOrder = result.order;
                            // Decides whether a bill will have been sent to a printer, so the
                            // drawer command waits afterwards.
                            bool restoBillAutoPrintWouldRun = RestoBillAutoPrintWouldRunForOrder(finishedOrder);

                            await TryAutoPrintAfterCompleteAsync(finishedOrder);

                            if (_printedQrOffline)
                            {
                                await PrintAdditionForOrderAfterQrOfflineAsync(finishedOrder);
                            }

                            // The pause gives the printer time after the bill before the drawer
                            // command, as set by GetLanCooldownMsAfterBillPrint.
                            if (restoBillAutoPrintWouldRun)
                                await Task.Delay(GetLanCooldownMsAfterBillPrint(state));

                            // Assigned after the await returns here, so the indicators update once
                            // the retry loop ends.
                            CashDrawerOpenedSuccessfully =
                                await OpenCashDrawerOnlyWithLanBusyRetryAsync(state);
                            return;
                        }
                        finally
                        {
                            // Cleared here so the drawer indicators, which need IsBusy false,
                            // appear as soon as the result is known.
                            IsBusy = false;
                        }
                    }

                    // Other successful cases close the dialog at once with true, then print on a
                    // pool thread without awaiting.
                    IsPaymentCompleted = true;
                    DialogHost.CloseDialogCommand.Execute(true, null);

                    var completedOrder = result.order;
                    // The flag is captured into a local before Task.Run.
                    var printedQrOffline = _printedQrOffline;
                    _ = Task.Run(async () =>
                    {
                        await TryAutoPrintAfterCompleteAsync(completedOrder);
                        if (printedQrOffline)
                        {
                            await PrintAdditionForOrderAfterQrOfflineAsync(completedOrder);
                        }
                    });
                    return;
                }

                // Support accounts get the server message, or a default one, in a confirm modal
                // that can retry with forced subscription renewal. The draft flag is stored for
                // that retry.
                if (Helper.IsHoTroAccount(state.User))
                {
                    ConfirmCompleteMessage = !string.IsNullOrWhiteSpace(result?.message)
                        ? result!.message!
                        : "Không thể đánh dấu đơn này đã hoàn thành. Lưu ý, khi thanh toán gói sử dụng phải có email khách và gia hạn cho từng tài khoản. Đồng thời gói sử dụng của tài khoản mới không được khác gói hiện tại nếu gói sử dụng hiện tại còn thời hạn";
                    _pendingUseDraftIdFromQrForConfirm = useDraftIdFromQr;
                    IsConfirmCompleteModalVisible = true;
                    return;
                }

                await MaterialDialogHelper.ShowWarningAsync(
                    "Không thể đánh dấu đơn đã hoàn thành.",
                    "Thanh toán");
            }
            catch (Exception ex)
            {
                // Any exception from saving, completing or the drawer flow is shown as a warning
                // with its message.
                await MaterialDialogHelper.ShowWarningAsync(ex.Message, "Thanh toán");
            }
            finally
            {
                IsBusy = false;
                _isFinalizing = false;
            }
        }

        /// <summary>
        /// Field-by-field copy in which lists such as dishes, discounts and surcharges are shared
        /// with the working order rather than duplicated. Fields not named here keep their defaults
        /// on the copy.
        /// </summary>
        private RestoOrder CloneOrderForSave() => new RestoOrder
        {
            id = _workingOrder.id,
            userid = _workingOrder.userid,
            orderId = _workingOrder.orderId,
            storeId = _workingOrder.storeId,
            restoOrderDishes = _workingOrder.restoOrderDishes,
            restoOrderStatus = _workingOrder.restoOrderStatus,
            restoOrderType = _workingOrder.restoOrderType,
            restoOrderSource = _workingOrder.restoOrderSource,
            customerId = _workingOrder.customerId,
            merchantStaffId = _workingOrder.merchantStaffId,
            isMergedOrder = _workingOrder.isMergedOrder,
            fromOriginalOrderIds = _workingOrder.fromOriginalOrderIds,
            mergedOrderId = _workingOrder.mergedOrderId,
            cancelReason = _workingOrder.cancelReason,
            shipperInternal = _workingOrder.shipperInternal,
            customerName = _workingOrder.customerName,
            customerPhone = _workingOrder.customerPhone,
            customerEmail = _workingOrder.customerEmail,
            deliveryAddress = _workingOrder.deliveryAddress,
            deliveryLat = _workingOrder.deliveryLat,
            deliveryLong = _workingOrder.deliveryLong,
            restoPaymentType = _workingOrder.restoPaymentType,
            restoPaymentQrCode = _workingOrder.restoPaymentQrCode,
            restoPaymentMethod = _workingOrder.restoPaymentMethod,
            customerGivingAmount = _workingOrder.customerGivingAmount,
            expectedDeliveryTime = _workingOrder.expectedDeliveryTime,
            comment = _workingOrder.comment,
            temporaryOrder = _workingOrder.temporaryOrder,
            pickupAddress = _workingOrder.pickupAddress,
            pickupLat = _workingOrder.pickupLat,
            pickupLong = _workingOrder.pickupLong,
            restoTableName = _workingOrder.restoTableName,
            restoTableId = _workingOrder.restoTableId,
            totalAmount = _workingOrder.totalAmount,
            prepaidAmount = _workingOrder.prepaidAmount,
            deviceInfo = _workingOrder.deviceInfo,
            childRestoOrderId = _workingOrder.childRestoOrderId,
            contactBookId = _workingOrder.contactBookId,
            appliedSalesPrograms = _workingOrder.appliedSalesPrograms,
            restoOrderDiscounts = _workingOrder.restoOrderDiscounts,
            restoOrderSurcharges = _workingOrder.restoOrderSurcharges
        };

        /// <summary>Cùng điều kiện như <see cref="TryAutoPrintAfterCompleteAsync"/> — cho biết có in hoá đơn tự động trước khi mở ngăn kéo tiền.</summary>
        private static bool RestoBillAutoPrintWouldRunForOrder(MerchantOrder? order)
        {
            // Same gate as TryAutoPrintAfterCompleteAsync: null, temporary or already-printed
            // orders give false. Otherwise it is true if main or addition auto print is on.
            if (order == null || order.temporaryOrder == true || TaiQuanIsAlreadyPrinted(order.printStatus))
                return false;
            return ShouldAutoPrintRestoBill() || ShouldAutoPrintRestoAddition();
        }

        /// <summary>Thời gian chờ sau khi in hoá đơn rồi mới gửi lệnh mở ngăn kéo.</summary>
        private static int GetLanCooldownMsAfterBillPrint(GlobalCurrentUserState state)
        {
            // Starts at 480 ms, then raises it to waitTimeBeforeClosed and to waitTimeBetweenBills
            // capped at 3000. For example, 200 and 5000 give 3000, while 1000 and 0 give 1000.
            var ps = state.PrinterSetting;
            int ms = 480;
            var waitBeforeClosedMs = ps?.waitTimeBeforeClosed ?? 0;
            if (waitBeforeClosedMs > 0)
                ms = Math.Max(ms, waitBeforeClosedMs);
            var waitBetweenBillsMs = ps?.waitTimeBetweenBills ?? 0;
            if (waitBetweenBillsMs > 0)
                ms = Math.Max(ms, Math.Min(waitBetweenBillsMs, 3000));
            return ms;
        }

        /// <summary>
        /// Tries to open the drawer up to 6 times with 420 ms between attempts, so at most 2100 ms
        /// of waiting. It returns true on the first success, and an exception counts as a failed
        /// attempt.
        /// </summary>
        private async Task<bool> OpenCashDrawerOnlyWithLanBusyRetryAsync(GlobalCurrentUserState state)
        {
            const int maxAttempts = 6;
            for (var attempt = 0; attempt < maxAttempts; attempt++)
            {
                if (attempt > 0)
                    await Task.Delay(420).ConfigureAwait(false);
                try
                {
                    if (await _printerService.OpenCashDrawerOnlyAsync(state.PrinterSetting, state.AdditionPrinterSettings).ConfigureAwait(false))
                        return true;
                }
                catch (Exception)
                {
                    // thử tiếp hoặc kết thúc
                }
            }

            return false;
        }

        private async Task TryMergeRestoOrderIdAsync(string orderId)
        {
            try
            {
                // A missing orderId, a null result, a result without an id, or any exception all
                // leave the working order id unchanged.
                if (string.IsNullOrEmpty(orderId)) return;
                var updated = await _dineInService.GetRestoOrderAsync(orderId);
                if (updated != null && updated.id.HasValue)
                    _workingOrder.id = updated.id;
            }
            catch (Exception)
            {
            }
        }

        private CashPaymentPrintInfo? BuildCashPaymentPrintInfo(MerchantOrder? order)
        {
            // Cash-only. Other segments, or a null order, print no cash details.
            if (PaymentSegmentIndex != 0 || order == null)
                return null;

            // Parsed with the invariant culture. A value that does not parse also prints no cash
            // details.
            if (!decimal.TryParse(CustomerGivingAmount, NumberStyles.Any, CultureInfo.InvariantCulture, out var customerGiven))
                return null;

            // Final total is merchant fee plus display total plus tax. For example, given 200000
            // with fee 0, display 180000 and tax 10000, the change is 10000.
            var finalTotal = Helper.GetMerchantFeeAmount(order)
                + order.totalDisplay
                + (order.taxFee ?? 0);
            var changeDue = customerGiven - finalTotal;

            return new CashPaymentPrintInfo
            {
                customerGivingAmount = customerGiven,
                exchangeAfterGivingAmount = changeDue
            };
        }

        private async Task TryAutoPrintAfterCompleteAsync(MerchantOrder? order)
        {
            try
            {
                // Runs post-completion auto prints in order: main bill, addition bills, main
                // label, then addition labels. A null or temporary order skips everything, and
                // every exception is swallowed, so a completed payment is not turned into a
                // failure by printing.
                if (order == null || order.temporaryOrder == true) return;

                var state = GlobalCurrentUserState.Instance;
                var appSettings = state.AppSetings;
                var user = state.User;
                var cashPaymentPrintInfo = BuildCashPaymentPrintInfo(order);
                var allowAutoMain = ShouldAutoPrintRestoBill();
                var allowAutoAddition = ShouldAutoPrintRestoAddition();
                var allowAutoLabel = ShouldAutoPrintRestoLabel();
                var billAlreadyPrinted = TaiQuanIsAlreadyPrinted(order.printStatus);

                // An offline QR bill was already printed, so main and addition bills are skipped
                // here.
                if (_printedQrOffline)
                {
                    allowAutoMain = false;
                    allowAutoAddition = false;
                }

                if (allowAutoMain && !billAlreadyPrinted)
                {
                    var printerSetting = state.PrinterSetting;
                    if (printerSetting != null && !string.IsNullOrWhiteSpace(printerSetting.ip))
                    {
                        var printerOption = new PrinterOption
                        {
                            restoDishConfigurations = state.RestoDishConfigurations?.ToList(),
                            restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto,
                            cashPaymentPrintInfo = cashPaymentPrintInfo
                        };

                        // Copy counts and delays follow the same defaults as the QR bill: at least
                        // 1 copy, and 800 ms between copies when unset.
                        int numberOfBillsMain = printerSetting.numberPrintedBills ?? 1;
                        if (numberOfBillsMain <= 0)
                            numberOfBillsMain = 1;

                        int delayMain = printerSetting.waitTimeBetweenBills ?? 0;
                        if (delayMain <= 0)
                            delayMain = 800;

                        var mainPrinted = false;
                        for (int i = 0; i < numberOfBillsMain; i++)
                        {
                            if (i > 0)
                                await Task.Delay(delayMain);

                            var printJobId = await _printerService.PrintOrder(
                                printerSetting,
                                order,
                                printerOption,
                                appSettings,
                                user);
                            // A null job id counts as not printed. One successful copy is enough
                            // to mark the order printed.
                            if (printJobId != null)
                                mainPrinted = true;
                        }

                        if (mainPrinted)
                            await _printerService.MarkOrderPrintedAsync(order);
                    }
                }

                // Addition printers are those with auto print on and an IP. Each printer uses its
                // own copy count and delay.
                if (allowAutoAddition && !billAlreadyPrinted)
                {
                    var additionMainPrinters = (state.AdditionPrinterSettings ?? new System.Collections.ObjectModel.ObservableCollection<AdditionPrinterSetting>())
                        .Where(x => TaiQuanIsAutoPrintResto(x.autoPrintResto) && !string.IsNullOrWhiteSpace(x.ip))
                        .ToList();
                    var mainPrinted = false;

                    foreach (var additionalPrinterMain in additionMainPrinters)
                    {
                        var numberOfBillsPage = additionalPrinterMain.numberPrintedBills ?? 1;
                        if (numberOfBillsPage <= 0)
                            numberOfBillsPage = 1;

                        var printerSetting = additionalPrinterMain.AsPrinterSetting();

                        var printerOption = new PrinterOption
                        {
                            restoDishConfigurations = state.RestoDishConfigurations?.ToList(),
                            restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto,
                            cashPaymentPrintInfo = cashPaymentPrintInfo
                        };

                        var delayBetweenBills = additionalPrinterMain.waitTimeBetweenBills ?? 0;
                        if (delayBetweenBills <= 0)
                            delayBetweenBills = 800;

                        var printerPrinted = false;
                        for (var i = 0; i < numberOfBillsPage; i++)
                        {
                            if (i > 0)
                                await Task.Delay(delayBetweenBills);

                            var printJobId = await _printerService.PrintOrder(
                                printerSetting,
                                order,
                                printerOption,
                                appSettings,
                                user);
                            if (printJobId != null)
                                printerPrinted = true;
                        }

                        if (printerPrinted)
                            mainPrinted = true;
                    }

                    // Skipped when main auto print was enabled, which leaves marking to the main
                    // branch.
                    if (mainPrinted && !allowAutoMain)
                        await _printerService.MarkOrderPrintedAsync(order);
                }

                var anyLabelPrinted = false;

                // Labels check printLabelStatus, separate from the bill's printStatus.
                if (allowAutoLabel && !TaiQuanIsAlreadyPrinted(order.printLabelStatus))
                {
                    var printerSetting = state.PrinterLabelSetting;
                    if (printerSetting != null && !string.IsNullOrWhiteSpace(printerSetting.ip))
                    {
                        var printLabelJobId = await _labelPrinterService.PrintLabel(
                            printerSetting, order, appSettings, user, null,
                            state.RestoDishConfigurations?.ToList(), false);
                        if (printLabelJobId != null)
                            anyLabelPrinted = true;
                    }
                }

                // Each auto-print addition label printer gets one print.
                if (ShouldAutoPrintRestoAdditionLabel() && !TaiQuanIsAlreadyPrinted(order.printLabelStatus))
                {
                    var additionLabelSettings = (state.AdditionPrinterLabelSettings ?? new System.Collections.ObjectModel.ObservableCollection<AdditionPrinterLabelSetting>())
                        .Where(x => TaiQuanIsAutoPrintResto(x.autoPrintResto) && !string.IsNullOrWhiteSpace(x.ip))
                        .ToList();

                    foreach (var additionalLabel in additionLabelSettings)
                    {
                        var ps = additionalLabel.AsPrinterLabelSetting();
                        var printLabelJobId = await _labelPrinterService.PrintLabel(
                            ps, order, appSettings, user, null,
                            state.RestoDishConfigurations?.ToList(), false);
                        if (printLabelJobId != null)
                            anyLabelPrinted = true;
                    }
                }

                // A single mark covers both the main and the addition label printers.
                if (anyLabelPrinted)
                    await _labelPrinterService.MarkOrderLabelPrintedAsync(order, true);
            }
            catch (Exception)
            {
            }
        }

        private async Task PrintAdditionForOrderAfterQrOfflineAsync(MerchantOrder? order)
        {
            try
            {
                // Sends addition bills after an offline QR bill, since
                // TryAutoPrintAfterCompleteAsync skips them in that case. The main printer is not
                // used again, and exceptions are swallowed.
                if (order == null || order.temporaryOrder == true)
                    return;

                if (Helper.IsAutoPrintOff())
                    return;

                var state = GlobalCurrentUserState.Instance;
                var additionMainPrinters = (state.AdditionPrinterSettings ?? new System.Collections.ObjectModel.ObservableCollection<AdditionPrinterSetting>())
                    .Where(x => TaiQuanIsAutoPrintResto(x.autoPrintResto) && !string.IsNullOrWhiteSpace(x.ip))
                    .ToList();

                // No eligible addition printers means nothing to do.
                if (additionMainPrinters.Count == 0)
                    return;

                var cashPaymentPrintInfo = BuildCashPaymentPrintInfo(order);

                foreach (var additionalPrinterMain in additionMainPrinters)
                {
                    var numberOfBills = additionalPrinterMain.numberPrintedBills ?? 1;
                    if (numberOfBills <= 0)
                        numberOfBills = 1;

                    var ps = additionalPrinterMain.AsPrinterSetting();

                    var printerOption = new PrinterOption
                    {
                        restoDishConfigurations = state.RestoDishConfigurations?.ToList(),
                        restoElectronicInvoiceConfigurationDto = state.RestoElectronicInvoiceConfigurationDto,
                        cashPaymentPrintInfo = cashPaymentPrintInfo
                    };

                    var delayBetweenBills = additionalPrinterMain.waitTimeBetweenBills ?? 0;
                    if (delayBetweenBills <= 0)
                        delayBetweenBills = 800;

                    for (var i = 0; i < numberOfBills; i++)
                    {
                        if (i > 0)
                            await Task.Delay(delayBetweenBills);

                        await _printerService.PrintOrder(
                            ps,
                            order,
                            printerOption,
                            state.AppSetings,
                            state.User);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Only DA_IN counts as printed.
        /// </summary>
        private static bool TaiQuanIsAlreadyPrinted(PrintStatus status) => status == PrintStatus.DA_IN;

        /// <summary>
        /// Null counts as off.
        /// </summary>
        private static bool TaiQuanIsAutoPrintResto(bool? value) => value == true;

        /// <summary>
        /// Main bill auto print needs the global auto print switch on, the main printer's auto flag
        /// on, and an IP.
        /// </summary>
        private static bool ShouldAutoPrintRestoBill()
        {
            if (Helper.IsAutoPrintOff()) return false;
            var ps = GlobalCurrentUserState.Instance.PrinterSetting;
            if (!TaiQuanIsAutoPrintResto(ps?.autoPrintResto)) return false;
            return !string.IsNullOrWhiteSpace(ps?.ip);
        }

        private static bool ShouldAutoPrintRestoLabel()
        {
            if (Helper.IsAutoPrintOff()) return false;
            var ps = GlobalCurrentUserState.Instance.PrinterLabelSetting;
            if (!TaiQuanIsAutoPrintResto(ps?.autoPrintResto)) return false;
            return !string.IsNullOrWhiteSpace(ps?.ip);
        }

        /// <summary>
        /// True if any addition printer has auto print on and an IP.
        /// </summary>
        private static bool ShouldAutoPrintRestoAddition()
        {
            if (Helper.IsAutoPrintOff()) return false;
            var list = GlobalCurrentUserState.Instance.AdditionPrinterSettings;
            return list?.Any(s =>
                TaiQuanIsAutoPrintResto(s.autoPrintResto) && !string.IsNullOrWhiteSpace(s.ip)) == true;
        }

        private static bool ShouldAutoPrintRestoAdditionLabel()
        {
            if (Helper.IsAutoPrintOff()) return false;
            var list = GlobalCurrentUserState.Instance.AdditionPrinterLabelSettings;
            return list?.Any(s =>
                TaiQuanIsAutoPrintResto(s.autoPrintResto) && !string.IsNullOrWhiteSpace(s.ip)) == true;
        }

        private void StopPolling()
        {
            // Errors from Cancel are ignored. The source is then disposed and nulled, so a second
            // call does nothing.
            try { _pollingCts?.Cancel(); }
            catch { }
            _pollingCts?.Dispose();
            _pollingCts = null;
        }

        private static BitmapImage? GenerateQrBitmapImage(string? qrData)
        {
            // Encodes the text as a PNG QR at error correction level Q with 8-pixel modules and
            // loads it into a BitmapImage. Empty input or any failure returns null.
            if (string.IsNullOrEmpty(qrData)) return null;
            try
            {
                using var qrGen = new QRCodeGenerator();
                using var qrCodeData = qrGen.CreateQrCode(qrData, ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1);
                using var qrCode = new PngByteQRCode(qrCodeData);
                var qrCodeBytes = qrCode.GetGraphic(8, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 }, true);
                var image = new BitmapImage();
                using (var ms = new MemoryStream(qrCodeBytes))
                {
                    image.BeginInit();
                    // OnLoad reads the pixels during EndInit, so the stream can be disposed right
                    // after.
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.StreamSource = ms;
                    image.EndInit();
                }
                // Freezing lets the image be used from other threads.
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            // A second call returns at once. Dispose only stops polling, and the flag it sets
            // keeps a pending poll callback from finalizing.
            if (_disposed)
            { return;}
            _disposed = true;
            StopPolling();
        }

    }
}
