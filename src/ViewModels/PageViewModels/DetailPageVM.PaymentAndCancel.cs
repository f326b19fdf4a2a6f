/*
 * Runs the payment, completion, cancellation, prepaid and reorder actions of an order detail
 * screen, as commands bound to the view and helpers that all work on the order held in
 * MerchantOrderObj. Payment starts with a tab choice (PaymentSegmentIndex 0 cash, 1 card/transfer,
 * 2 other) and the amount the customer gives, from which change and rounded suggested amounts are
 * derived. Generating a dynamic QR code starts a background poll of the server's payment status;
 * the poll sets the paid flags on the UI thread and stops once payment is seen, the order is
 * completed, or polling is stopped. MarkOrderCompleteAsync then checks staff name, cash amount and
 * split-payment lines, builds the completion request, and either shows the cash drawer result or
 * closes the dialog and navigates back. The cancel commands share one modal, and a mode flag
 * chooses between cancelling an open order and cancelling a completed one.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Firebase;
using MaterialDesignThemes.Wpf;
using Microsoft.Win32;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        // ==================== PAYMENT POPUP COMMANDS ====================
        [RelayCommand]
        private void ClosePaymentModal()
        {
            // Polling is stopped first so that no background status check keeps changing the paid
            // flags after the modal is gone.
            StopPaymentPolling();
            IsPaymentModalVisible = false;
            // The cash drawer flags are reset so that the next opening of the modal does not show
            // a stale drawer result.
            ShowCashDrawerResult = false;
            IsCashDrawerOpening = false;
            CashDrawerOpenedSuccessfully = false;
            RefreshPaymentModalManualCompleteButton();
            // Closes whatever is shown in the DialogHost identified as "DetailDialog"; the
            // completion path and CompleteCashDrawerPayment close the same host.
            MaterialDesignThemes.Wpf.DialogHost.Close("DetailDialog");
        }

        [RelayCommand]
        private void SelectCashPayment()
        {
            // Index 0 is the cash tab. Other code checks tabs through PaymentSegmentIndex: the QR
            // commands require index 1, and MarkOrderCompleteAsync treats index 2 as
            // other-payment.
            SelectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();
            PaymentSegmentIndex = 0;
        }

        [RelayCommand]
        private void SelectCardPayment()
        {
            SelectedPaymentType = RestoPaymentType.RESTO_CARD.ToString();
            PaymentSegmentIndex = 1;
        }

        [RelayCommand]
        private void SelectOtherPaymentForModal()
        {
            // The other-payment tab keeps RESTO_CARD as its payment type. MarkOrderCompleteAsync
            // tells it apart from the card tab only by PaymentSegmentIndex == 2, and then sends
            // the selected OtherPaymentSubOption as the payment method.
            SelectedPaymentType = RestoPaymentType.RESTO_CARD.ToString();
            PaymentSegmentIndex = 2;
        }

        [RelayCommand]
        private void SelectMomoDetailOtherPayment()
        {
            // The sub-option affects the completion request only when the other-payment tab (index
            // 2) is active at completion time.
            OtherPaymentSubOption = OtherPaymentSubOption.Momo;
        }

        [RelayCommand]
        private void SelectCardScanDetailOtherPayment()
        {
            OtherPaymentSubOption = OtherPaymentSubOption.CardScanning;
        }

        [RelayCommand]
        private void SelectGrabVoucherDetailOtherPayment()
        {
            OtherPaymentSubOption = OtherPaymentSubOption.GrabVoucher;
        }

        [RelayCommand]
        private void SelectPayLaterDetailOtherPayment()
        {
            OtherPaymentSubOption = OtherPaymentSubOption.PayLater;
        }

        /// <summary>
        /// Each flag compares against OtherPaymentSubOption when it is read, so at most one of the
        /// four is true at a time.
        /// </summary>
        public bool IsOtherPaymentGrabVoucherSelected => OtherPaymentSubOption == OtherPaymentSubOption.GrabVoucher;
        public bool IsOtherPaymentMomoSelected => OtherPaymentSubOption == OtherPaymentSubOption.Momo;
        public bool IsOtherPaymentCardScanningSelected => OtherPaymentSubOption == OtherPaymentSubOption.CardScanning;
        public bool IsOtherPaymentPayLaterSelected => OtherPaymentSubOption == OtherPaymentSubOption.PayLater;

        /// <summary>
        /// Does nothing without a loaded order; otherwise it writes the formatted change into
        /// ExchangeAmount and then rebuilds the suggestion list.
        /// </summary>
        private void CalculateExchange()
        {
            if (MerchantOrderObj == null) return;

            // Example: CustomerGivingAmount "500000" with a due amount of 320000 gives 180000,
            // formatted by FormatMoney. Giving less than the due amount yields a negative value,
            // which is passed to FormatMoney as it is.
            if (decimal.TryParse(CustomerGivingAmount, out decimal givingAmount))
            {
                decimal totalAmount = GetPaymentDueAmountForCurrentOrder();
                decimal exchange = givingAmount - totalAmount;
                ExchangeAmount = FormatMoney(exchange);
            }
            else
            {
                // Empty or unparsable text shows "0" instead of leaving the previous change on
                // screen.
                ExchangeAmount = "0";
            }

            // Suggestions are rebuilt on every recalculation. When the text does not parse, this
            // clears them.
            RefreshPaymentSuggestedAmounts();
        }

        private void RefreshPaymentSuggestedAmounts()
        {
            // Zero, negative or unparsable amounts give an empty list; otherwise the three values
            // from SuggestAmounts are shown without decimals.
            if (decimal.TryParse(CustomerGivingAmount, out decimal givingAmount) && givingAmount > 0)
            {
                PaymentSuggestedAmounts = new ObservableCollection<string>(
                    SuggestAmounts(givingAmount).Select(a => a.ToString("0"))
                );
            }
            else
            {
                PaymentSuggestedAmounts = new ObservableCollection<string>();
            }
        }

        [RelayCommand]
        private void SetPaymentGivingAmount(string amount)
        {
            // Replaces the whole amount text, as a suggested-amount button would, and clears any
            // earlier missing-amount error.
            CustomerGivingAmount = amount;
            IsCustomerGivingAmountValid = true;
        }

        [RelayCommand]
        private void AppendPaymentDigits(string digits)
        {
            // Digits are appended to the text as they are, so "0" followed by "5" gives "05",
            // which still parses as 5. Validity is reset so the error highlight clears while
            // typing.
            CustomerGivingAmount += digits;
            IsCustomerGivingAmountValid = true;
        }

        [RelayCommand]
        private async Task GenerateDynamicQrAsync()
        {
            if (MerchantOrderObj == null) return;
            // Dynamic QR is allowed only on the transfer tab (index 1).
            if (PaymentSegmentIndex != 1)
            {
                ShowSnackbarMessage("Chỉ tạo QR trên tab chuyển khoản (đa năng hoặc offline)");
                return;
            }
            // The dynamic-QR payment method comes from app settings and may be null; it is sent as
            // the request's restoPaymentMethod.
            string? dynamicQrMethod = Helper.GetDynamicQrPaymentMethod(GlobalCurrentUserState.Instance.AppSetings);
            var request = new RestoOrderCompleteRequest
            {
                orderId = MerchantOrderObj.orderId,
                restoPaymentType = SelectedPaymentType,
                generateQRForShipper = IsOrderWithShipperAndCOD(),
                restoPaymentMethod = dynamicQrMethod
            };

            // New QR: stop old poll, then start a fresh poll for this code.
            StopPaymentPolling();
            // The busy flag is cleared in finally, so the button comes back after success, an
            // empty result or an exception.
            IsGeneratingDynamicQr = true;
            try
            {
                var qrResult = await _orderService.GenerateDynamicQrCodeAsync(request);
                if (!string.IsNullOrEmpty(qrResult))
                {
                    // The code is stored on the order and rendered to an image. Polling starts
                    // only after a non-empty code exists, so a failed generation leaves polling
                    // stopped, since it was stopped before the request.
                    MerchantOrderObj.restoPaymentQrCode = qrResult;
                    HasDynamicQrCode = true;
                    DynamicQrCodeImage = GenerateQrBitmapImage(qrResult);
                    RefreshPaymentModalManualCompleteButton();
                    StartPaymentStatusPolling();
                }
                else
                {
                    ShowSnackbarMessage("Không thể tạo mã thanh toán QR");
                }
            }
            catch
            {
                // Any exception from the service ends in this snackbar only.
                ShowSnackbarMessage("Không thể xử lý tạo mã thanh toán QR");
            }
            finally
            {
                IsGeneratingDynamicQr = false;
            }
        }

        [RelayCommand]
        private async Task GeneratePaymentVietQrAsync()
        {
            if (MerchantOrderObj == null) return;
            // This uses the same tab rule as dynamic QR. Unlike GenerateDynamicQrAsync, the
            // offline code starts no payment polling, so a paid status is not detected
            // automatically.
            if (PaymentSegmentIndex != 1)
            {
                ShowSnackbarMessage("Chỉ tạo QR offline trên tab Chuyển khoản");
                return;
            }
            IsGeneratingPaymentVietQr = true;
            try
            {
                var state = GlobalCurrentUserState.Instance;
                // The amount encoded in the code is the current due amount from
                // GetPaymentDueAmountForCurrentOrder, the same value CalculateExchange subtracts
                // from.
                var dueAmount = GetPaymentDueAmountForCurrentOrder();
                var qrResult = await _orderService.GenerateVietQrCodeAsync(
                    MerchantOrderObj.displayOrderId,
                    dueAmount,
                    Helper.IsHoTroAccount(state.User)
                );

                if (!string.IsNullOrEmpty(qrResult))
                {
                    // Fills the PaymentVietQr* properties used by the payment modal;
                    // GenerateVietQrAsync fills a separate VietQr* set.
                    HasPaymentVietQrCode = true;
                    PaymentVietQrCode = qrResult;
                    PaymentVietQrCodeImage = GenerateQrBitmapImage(qrResult);
                }
                else
                {
                    ShowSnackbarMessage("Không thể tạo mã thanh toán QR offline");
                }
            }
            catch
            {
                ShowSnackbarMessage("Không thể xử lý tạo mã thanh toán QR offline");
            }
            finally
            {
                IsGeneratingPaymentVietQr = false;
            }
        }

        /// <summary>
        /// Runs the poll loop on a thread-pool task tied to a fresh cancellation source stored in
        /// _paymentPollingCts, which StopPaymentPolling cancels.
        /// </summary>
        private void StartPaymentStatusPolling()
        {
            // Any previous loop is cancelled first, so a new code replaces the earlier loop
            // instead of running beside it.
            StopPaymentPolling();
            _paymentPollingCts = new CancellationTokenSource();
            var token = _paymentPollingCts.Token;
            // Cancellation through the token ends the loop quietly via the
            // OperationCanceledException catch. Any other exception from a status check ends the
            // task without a message, because the task is discarded.
            _ = Task.Run(async () =>
            {
                try
                {
                    // The first check comes after 3 seconds, then one every 5 seconds. For
                    // example, checks happen at about 3 s, 8 s and 13 s, plus the time each
                    // request takes.
                    await Task.Delay(TimeSpan.FromSeconds(3), token);
                    while (!token.IsCancellationRequested)
                    {
                        await CheckPaymentStatusAsync();
                        // Dispatcher.Invoke in CheckPaymentStatusAsync runs synchronously, so a
                        // detected payment has already set ShowPaymentSuccessIcon here and the
                        // loop ends in that same iteration.
                        if (IsOrderComplete()) return;
                        await Task.Delay(TimeSpan.FromSeconds(5), token);
                    }
                }
                catch (OperationCanceledException) { }
            }, token);
        }

        /// <summary>
        /// One poll: asks the server for the order's payment status and, once it is paid, records it
        /// on the order and shows the success icon (completion then uses the payment-attempt staff).
        /// </summary>
        private async Task CheckPaymentStatusAsync()
        {
            // The order is captured once, so the status write goes to the same object even if
            // MerchantOrderObj is replaced during the request.
            var order = MerchantOrderObj;
            if (order == null || string.IsNullOrEmpty(order.orderId)) return;
            var status = await _orderService.GetOrderPaymentStatusAsync(order.orderId);
            // A null response, or a status that Helper.IsAlreadyPaid rejects, leaves everything
            // unchanged, and the loop tries again on its next round.
            if (status == null || !Helper.IsAlreadyPaid(status.restoPaymentStatus)) return;
            order.restoPaymentStatus = status.restoPaymentStatus;
            // This runs on a pool thread, so view-bound properties are set through the WPF
            // dispatcher. If Application.Current is null, no UI flag changes, but the order's
            // status has already been written.
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                ShowPaymentSuccessIcon = true;
                ShowPaymentStatusPending = false;
                ShowPaymentStatusPaid = true;
                RefreshPaymentModalManualCompleteButton();
            });
        }

        /// <summary>
        /// Polling ends once the payment was detected or the order is already completed.
        /// </summary>
        private bool IsOrderComplete()
        {
            // HOAN_THANH is the status that MarkOrderCompleteAsync forces on success, so
            // completing the order also ends a running poll.
            return ShowPaymentSuccessIcon || MerchantOrderObj?.orderStatus == MerchantOrderStatus.HOAN_THANH;
        }

        private void StopPaymentPolling()
        {
            // Cancel, Dispose, then null: repeated calls are no-ops because of the
            // null-conditional operators, and a loop waiting in Task.Delay wakes with
            // cancellation.
            _paymentPollingCts?.Cancel();
            _paymentPollingCts?.Dispose();
            _paymentPollingCts = null;
        }

        [RelayCommand]
        private void OpenManualCompleteModal()
        {
            // Prefills the staff name from the logged-in state and clears earlier validation and
            // confirmation text before showing the modal.
            CompleteMerchantStaff = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            IsCompleteMerchantStaffValid = true;
            ConfirmCompleteMessage = string.Empty;
            IsManualCompleteModalVisible = true;
        }

        [RelayCommand]
        private void CloseManualCompleteModal()
        {
            ConfirmCompleteMessage = string.Empty;
            IsManualCompleteModalVisible = false;
        }

        [RelayCommand]
        private async Task MarkOrderCompleteAsync(bool? forceRenewSubscriptions)
        {
            if (MerchantOrderObj == null) return;
            // A null argument counts as false.
            bool forceRenew = forceRenewSubscriptions == true;
            // While a confirmation message is present, or renewal is forced, the staff-name checks
            // below are skipped.
            bool renewDeclinedConfirmation = HasConfirmCompleteMessage || forceRenew;
            // True only when a QR code was generated on this screen and the paid state has set
            // ShowPaymentSuccessIcon.
            bool usePaymentAttemptStaff = (HasDynamicQrCode || HasPaymentVietQrCode) && ShowPaymentSuccessIcon;
            // Từ tab QR LC, ưu tiên nhân viên đã nhập (panel manual); không thay bằng PaymentAttempt (vd CARD LC vs Chuyển khoản).
            if (usePaymentAttemptStaff && !renewDeclinedConfirmation)
            {
                // In the QR-paid case, a card payment with no staff name opens the manual modal
                // with the field marked invalid instead of completing.
                bool needsStaffNameFromPaymentCard =
                    SelectedPaymentType == RestoPaymentType.RESTO_CARD.ToString()
                    && string.IsNullOrWhiteSpace(CompleteMerchantStaff);

                if (needsStaffNameFromPaymentCard)
                {
                    IsCompleteMerchantStaffValid = false;
                    IsManualCompleteModalVisible = true;
                    return;
                }
            }

            // Manual panel / modal: confirm flow still requires staff name up front.
            if (IsManualCompleteModalVisible)
            {
                // With the manual modal open, a blank name blocks completion unless
                // renewDeclinedConfirmation is true; a passing check restores the field's
                // validity.
                bool needsStaffName = !renewDeclinedConfirmation && string.IsNullOrWhiteSpace(CompleteMerchantStaff);
                if (needsStaffName)
                {
                    IsCompleteMerchantStaffValid = false;
                    return;
                }
                IsCompleteMerchantStaffValid = true;
            }

            if (SelectedPaymentType == RestoPaymentType.RESTO_CASH.ToString())
            {
                // Cash needs a parseable amount. It is checked as decimal here and converted with
                // float.Parse when the request is built.
                if (string.IsNullOrEmpty(CustomerGivingAmount) || !decimal.TryParse(CustomerGivingAmount, out _))
                {
                    IsCustomerGivingAmountValid = false;
                    ShowSnackbarMessage("Vui lòng nhập số tiền khách đưa");
                    return;
                }
                IsCustomerGivingAmountValid = true;
            }

            List<RestoOrderPaymentMethod>? multiPaymentLines = null;
            // A split payment must produce lines from MultiPayment.TryGetLines; otherwise its
            // error text is shown and nothing is sent.
            if (IsMultiPaymentActive)
            {
                if (!MultiPayment.TryGetLines(out var lines, out var multiError))
                {
                    ShowSnackbarMessage(multiError);
                    return;
                }
                multiPaymentLines = lines;
            }

            // Manual / tab QR / PaymentAttempt: Modal "Tiền mặt" lưu user.StaffName, không phải restoPaymentType.
            GlobalCurrentUserState state = GlobalCurrentUserState.Instance;
            // Without a QR-confirmed payment, the logged-in StaffName is sent and the name typed
            // in the modal is not used. With one, the typed name wins when it is not blank, then
            // StaffName, then an empty string.
            string? completeMerchantStaff =
                !usePaymentAttemptStaff
                    ? state.StaffName ?? ""
                    : !string.IsNullOrWhiteSpace(CompleteMerchantStaff)
                      ? CompleteMerchantStaff
                      : state.StaffName ?? string.Empty;

            string? restoPaymentMethod;
            // The method depends on the case: cash sends null; the other tab (index 2) sends the
            // sub-option string; a QR-confirmed payment sends the configured dynamic-QR method, or
            // TRANSFER when none is set; anything else sends TRANSFER.
            if (SelectedPaymentType == RestoPaymentType.RESTO_CASH.ToString())
            {
                restoPaymentMethod = null;
            }
            else if (PaymentSegmentIndex == 2)
            {
                restoPaymentMethod = Helper.ToRestoPaymentMethodString(OtherPaymentSubOption);
            }
            else if (usePaymentAttemptStaff)
            {
                var paymentMethod = Helper.GetDynamicQrPaymentMethod(state.AppSetings);
                restoPaymentMethod = string.IsNullOrEmpty(paymentMethod)
                    ? RestoPaymentMethod.TRANSFER.ToString()
                    : paymentMethod;
            }
            else
                restoPaymentMethod = RestoPaymentMethod.TRANSFER.ToString();

            // customerGivingAmount is filled only for cash, so "500000" becomes 500000f; every
            // other type sends null.
            var request = new RestoOrderCompleteRequest
            {
                orderId = MerchantOrderObj.orderId,
                restoPaymentType = SelectedPaymentType,
                customerGivingAmount = SelectedPaymentType == RestoPaymentType.RESTO_CASH.ToString()
                    ? float.Parse(CustomerGivingAmount)
                    : null,
                restoPaymentMethod = restoPaymentMethod,
                completeMerchantStaff = completeMerchantStaff,
                forceRenewSubscriptions = forceRenew
            };
            // A split payment overrides the method chosen above with MULTIPLE_METHOD and attaches
            // the validated lines.
            if (multiPaymentLines != null)
            {
                request.restoPaymentMethod = RestoPaymentMethod.MULTIPLE_METHOD.ToString();
                request.restoOrderPaymentMethods = multiPaymentLines;
            }
            IsMarkingComplete = true;
            // The confirmation text is cleared before the call, so the modal can only show a
            // message from this attempt's failure.
            ConfirmCompleteMessage = string.Empty;

            try
            {
                var complete = await _orderService.MarkOrderCompleteAsync(request);
                if (complete != null && complete.success)
                {
                    // Polling stops only on success; after a failure, a running poll carries on.
                    StopPaymentPolling();

                    // The server's copy replaces the local order when one is returned, and the
                    // status is forced to HOAN_THANH in either case.
                    if (complete.order != null)
                    {
                        MerchantOrderObj = complete.order;
                    }
                    MerchantOrderObj.orderStatus = MerchantOrderStatus.HOAN_THANH;

                    IsManualCompleteModalVisible = false;

                    RefreshDisplayProperties();

                    // The drawer result is shown only for cash on tab 0, for orders where
                    // Helper.IsOrderAtRestoOrWebsite holds, and only when the printer settings
                    // allow opening the drawer.
                    bool shouldShowCashDrawerResult =
                        PaymentSegmentIndex == 0
                        && SelectedPaymentType == RestoPaymentType.RESTO_CASH.ToString()
                        && Helper.IsOrderAtRestoOrWebsite(MerchantOrderObj.orderSource)
                        && HelperForPrinter.ExistAllowOpenCashDrawer(state.PrinterSetting, state.AdditionPrinterSettings);

                    if (shouldShowCashDrawerResult && _printerService != null)
                    {
                        // Printing runs before the drawer opens. In this branch the dialog stays
                        // open to show the drawer result, and CompleteCashDrawerPayment later
                        // closes it and navigates back.
                        await RunPrintAfterDetailPaymentAsync();

                        ShowCashDrawerResult = true;
                        IsCashDrawerOpening = true;
                        CashDrawerOpenedSuccessfully = false;
                        try
                        {
                            // The success flag takes the service's boolean result;
                            // IsCashDrawerOpening is cleared in finally even if opening the drawer
                            // throws.
                            CashDrawerOpenedSuccessfully =
                                await _printerService.OpenCashDrawerOnlyAsync(
                                    state.PrinterSetting,
                                    state.AdditionPrinterSettings);
                        }
                        finally
                        {
                            IsCashDrawerOpening = false;
                        }
                    }
                    else
                    {
                        await RunPrintAfterDetailPaymentAsync();
                        IsPaymentModalVisible = false;
                        MaterialDesignThemes.Wpf.DialogHost.Close("DetailDialog");

                        // Payment inputs are reset to the cash-tab defaults for the next opening
                        // of the modal.
                        CustomerGivingAmount = "0";
                        SelectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();
                        PaymentSegmentIndex = 0;

                        RefreshDisplayProperties();
                        ShowSnackbarMessage("Đã hoàn thành đơn hàng");
                        NavigateBackAfterAction();
                    }
                }
                else if (Helper.IsHoTroAccount(state.User))
                {
                    // For accounts where Helper.IsHoTroAccount holds, a failure shows the server's
                    // message, or the fallback text, inside the manual modal. Other accounts only
                    // get a snackbar.
                    ConfirmCompleteMessage = !string.IsNullOrWhiteSpace(complete?.message)
                        ? complete!.message!
                        : HoTroConfirmCompleteFallbackMessage;
                    IsManualCompleteModalVisible = true;
                }
                else
                {
                    ShowSnackbarMessage("Không thể đánh dấu đơn này đã hoàn thành");
                }
            }
            catch (Exception)
            {
                // Exceptions follow the same split, using the fallback text because there is no
                // server message.
                if (Helper.IsHoTroAccount(state.User))
                {
                    ConfirmCompleteMessage = HoTroConfirmCompleteFallbackMessage;
                    IsManualCompleteModalVisible = true;
                }
                else
                {
                    ShowSnackbarMessage("Không thể đánh dấu đơn này đã hoàn thành");
                }
            }
            finally
            {
                // Cleared in every outcome once set. The early returns above happen before the
                // flag is set.
                IsMarkingComplete = false;
            }
        }

        [RelayCommand]
        private void CompleteCashDrawerPayment()
        {
            // Finishes the cash-drawer branch of MarkOrderCompleteAsync: it clears the drawer
            // flags, closes the dialog and resets payment inputs the same way as the branch
            // without a drawer.
            ShowCashDrawerResult = false;
            IsCashDrawerOpening = false;
            CashDrawerOpenedSuccessfully = false;
            IsPaymentModalVisible = false;
            MaterialDesignThemes.Wpf.DialogHost.Close("DetailDialog");

            CustomerGivingAmount = "0";
            SelectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();
            PaymentSegmentIndex = 0;

            RefreshDisplayProperties();
            ShowSnackbarMessage("Đã hoàn thành đơn hàng");
            NavigateBackAfterAction();
        }

        [RelayCommand]
        private async Task OpenCancelModalAsync()
        {
            GlobalCurrentUserState state = GlobalCurrentUserState.Instance;
            // When the merchant-role feature is on and the check for BLOCK_CANCEL_ORDER_TAI_QUAN
            // passes, cancelling is refused with a dialog and the modal never opens.
            if (state.IsTurnOnMerchantRole == true && Helper.CheckPermission(state.Permissions, MerchantRolePermission.BLOCK_CANCEL_ORDER_TAI_QUAN, state.IsTurnOnMerchantRole))
            {
                await MaterialDialogHelper.ShowPermissionDeniedAsync("Không có quyền hủy đơn", "Vui lòng liên hệ quản lý hoặc admin để hủy đơn hàng này");
                return;
            }

            // ConfirmCancelOrderAsync reads this flag to pick the service call; a successful
            // completed-order cancel resets it.
            _isCancelCompletedMode = false;
            ResetAndShowCancelModal();
        }

        [RelayCommand]
        private void OpenCancelCompletedModal()
        {
            // Ignored while a cancel request is running, so the mode cannot switch under that
            // request.
            if (IsCanceling) return;
            _isCancelCompletedMode = true;
            ResetAndShowCancelModal();
        }

        private void ResetAndShowCancelModal()
        {
            // Options are reloaded on each opening and the first one is preselected, with a fixed
            // text used when the list is empty.
            LoadCancelReasonOptions();
            CancelReason = string.Empty;
            SelectedCancelReason = CancelReasonOptions.FirstOrDefault() ?? "Tạo nhầm đơn";
            CustomCancelReason = string.Empty;
            CancelEmployeeName = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            CancelEmployeeNameError = false;
            CustomCancelReasonError = false;
            IsCancelModalVisible = true;
        }

        [RelayCommand]
        private void CloseCancelModal()
        {
            IsCancelModalVisible = false;
        }

        [RelayCommand]
        private void SelectCancelReason(string reason)
        {
            // Blank values are ignored, keeping the previous selection.
            if (!string.IsNullOrWhiteSpace(reason)) SelectedCancelReason = reason;
        }

        [RelayCommand]
        private async Task ConfirmCancelOrderAsync()
        {
            if (MerchantOrderObj == null) return;

            // Both error flags are recomputed on every attempt, so correcting a field clears its
            // highlight. The custom reason is required only when ShowCustomCancelReason is true.
            CancelEmployeeNameError = string.IsNullOrWhiteSpace(CancelEmployeeName);
            CustomCancelReasonError = ShowCustomCancelReason && string.IsNullOrWhiteSpace(CustomCancelReason);
            if (CancelEmployeeNameError || CustomCancelReasonError)
            {
                ShowSnackbarMessage("Vui lòng nhập đầy đủ thông tin hủy đơn");
                return;
            }

            // Joins the parts with hyphens: employee "N", reason "R" and custom text "C" give
            // "N-R-C", or "N-R" when the custom field is hidden.
            CancelReason = ShowCustomCancelReason
                ? $"{CancelEmployeeName}-{SelectedCancelReason}-{CustomCancelReason}"
                : $"{CancelEmployeeName}-{SelectedCancelReason}";

            // Completed-order mode goes through CancelCompletedRestoOrderAsync, which sets and
            // clears IsCanceling itself.
            if (_isCancelCompletedMode)
            {
                await CancelCompletedRestoOrderAsync();
                return;
            }

            IsCanceling = true;
            try
            {
                // Only a true result marks the order DA_HUY locally and navigates back; a false
                // result or an exception leaves the order as it was and shows a message.
                if (await _orderService.CancelRestoOrderAsync(MerchantOrderObj.orderId, CancelReason))
                {
                    MerchantOrderObj.orderStatus = MerchantOrderStatus.DA_HUY;
                    IsCancelModalVisible = false;
                    RefreshDisplayProperties();
                    ShowSnackbarMessage("Đã hủy đơn hàng thành công");
                    NavigateBackAfterAction();
                }
                else
                {
                    ShowSnackbarMessage("Không thể hủy đơn này. Vui lòng kiểm tra lại");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể hủy đơn này");
            }
            finally
            {
                IsCanceling = false;
            }
        }

        private async Task CancelCompletedRestoOrderAsync()
        {
            // Returns while another cancel is running, so two requests cannot overlap.
            if (MerchantOrderObj == null || IsCanceling) return;
            var order = MerchantOrderObj;
            
            IsCanceling = true;
            try
            {
                bool ok = await _orderService.CancelCompletedRestoOrderAsync(order.orderId, CancelReason);
                if (ok)
                {
                    order.orderStatus = MerchantOrderStatus.DA_HUY;
                    order.cancelReason = CancelReason;
                    // Sets ForceReloadOnBack and keeps the screen open on the now-cancelled order,
                    // unlike the open-order cancel, which navigates back at once.
                    ForceReloadOnBack = true;
                    IsCancelModalVisible = false;
                    _isCancelCompletedMode = false;
                    RefreshDisplayProperties();
                    ShowSnackbarMessage($"Huỷ đơn hàng {order.displayOrderId} thành công");
                }
                else
                {
                    ShowSnackbarMessage("Huỷ đơn hàng không thành công");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Huỷ đơn hàng không thành công");
            }
            finally
            {
                IsCanceling = false;
            }
        }

        [RelayCommand]
        private async Task MoveToHistoryAsync()
        {
            if (MerchantOrderObj == null) return;

            // Reuses IsMarkingComplete as the busy flag, so completion and moving to history share
            // one busy indicator.
            IsMarkingComplete = true;
            try
            {
                // Only a response with success true navigates back; the local order is not
                // modified either way.
                var complete = await _orderService.MoveCompleteOrderToHistoryAsync(MerchantOrderObj.orderId);
                if (complete != null && complete.success)
                {
                    ShowSnackbarMessage("Đã hoàn thành đơn");
                    NavigateBackAfterAction();
                }
                else
                {
                    ShowSnackbarMessage("Không thể đánh hoàn thành đơn này");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể đánh hoàn thành đơn này");
            }
            finally
            {
                IsMarkingComplete = false;
            }
        }

        [RelayCommand]
        private async Task GenerateVietQrAsync()
        {
            if (MerchantOrderObj == null) return;

            // Unlike GeneratePaymentVietQrAsync, this has no tab check; the result goes to the
            // VietQr* properties and to the order's vietQRCode field.
            IsGeneratingQr = true;

            try
            {
                var state = GlobalCurrentUserState.Instance;
                var dueAmount = GetPaymentDueAmountForCurrentOrder();
                var qrResult = await _orderService.GenerateVietQrCodeAsync(
                    MerchantOrderObj.displayOrderId, 
                    dueAmount,
                    Helper.IsHoTroAccount(state.User)
                );

                if (!string.IsNullOrEmpty(qrResult))
                {
                    VietQrCode = qrResult;
                    HasVietQrCode = true;

                    VietQrCodeImage = GenerateQrBitmapImage(qrResult);

                    MerchantOrderObj.vietQRCode = qrResult;
                }
                else
                {
                    ShowSnackbarMessage("Không thể tạo mã thanh toán QR");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể xử lý tạo mã thanh toán QR");
            }
            finally
            {
                IsGeneratingQr = false;
            }
        }

        [RelayCommand]
        private void GoBack()
        {
            // Does nothing when no navigation service is set.
            _navigationService?.GoBack();
        }

        [RelayCommand]
        private async Task EditOrderFromDetailAsync()
        {
            if (MerchantOrderObj == null) return;
            // Orders that fail Helper.CheckWebOrTaiQuanOrder return silently; if the feature is
            // off, the user gets a message instead.
            if (!Helper.CheckWebOrTaiQuanOrder(MerchantOrderObj.orderSource)) return;
            if (!FeatureState.Instance.AllowDonHangTaiQuan)
            {
                ShowSnackbarMessage("Bạn cần bật tính năng Đơn hàng Tại quán để sửa đơn.");
                return;
            }
            // The order is captured before GoBack and then passed to the bridge handler; when the
            // handler is null, only the navigation happens.
            var orderForEdit = MerchantOrderObj;
            _navigationService?.GoBack();
            var handler = OrderEditFromDetailBridge.HandlerAsync;
            if (handler != null)
                await handler(orderForEdit);
        }

        [RelayCommand]
        private void ShowFeatureInDevelopment()
        {
            ShowSnackbarMessage("Tính năng đang phát triển");
        }

        [RelayCommand]
        private async Task ReOrderAsync()
        {
            // IsDuplicatingOrder stops a second request while one is running.
            if (MerchantOrderObj == null || IsDuplicatingOrder) return;

            if (!FeatureState.Instance.AllowDonHangTaiQuan)
            {
                ShowSnackbarMessage("Tài khoản của bạn cần đăng ký tính năng Tại quán để tạo đơn hàng trực tiếp");
                return;
            }

            var request = new RenewRestoOrderFromMerchantOrderRequest
            {
                merchantOrder = MerchantOrderObj,
                merchantStaffId = GlobalCurrentUserState.Instance.MerchantStaffId
            };

            IsDuplicatingOrder = true;
            try
            {
                var order = await _orderService.ReOrderAsync(request);
                if (order != null)
                {
                    ShowSnackbarMessage("Đã tạo lại đơn thành công");
                    // Waits one second after the success message, then navigates back and runs the
                    // bridge's reorder handler if one is set.
                    await Task.Delay(TimeSpan.FromSeconds(1));
                    _navigationService?.GoBack();

                    var reorderDone = OrderEditFromDetailBridge.ReOrderSuccessHandlerAsync;
                    if (reorderDone != null)
                        await reorderDone();
                }
                else
                {
                    ShowSnackbarMessage("Không thể đặt lại đơn hàng vui lòng thử lại");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể đặt lại đơn hàng vui lòng thử lại");
            }
            finally
            {
                IsDuplicatingOrder = false;
            }
        }

        [RelayCommand]
        private void OpenPrepaidModal()
        {
            if (MerchantOrderObj == null) return;

            var state = GlobalCurrentUserState.Instance;
            var vietQr = state.VietQrConfiguration;
            // The QR section needs a VietQR account number or an account where
            // Helper.IsHoTroAccount holds, plus an order that passes IsOrderAtRestoOrWebsite, is
            // not cancelled and is not HOAN_THANH; otherwise the registration section shows
            // instead.
            bool hasVietQrConfig =
                (vietQr != null && !string.IsNullOrEmpty(vietQr.accountNo))
                || Helper.IsHoTroAccount(state.User);

            ShowPrepaidQrSection = hasVietQrConfig
                && Helper.IsOrderAtRestoOrWebsite(MerchantOrderObj.orderSource)
                && !Helper.IsCancelOrder(MerchantOrderObj.orderStatus)
                && MerchantOrderObj.orderStatus != MerchantOrderStatus.HOAN_THANH;
            ShowPrepaidQrRegistration = !ShowPrepaidQrSection;

            // All prepaid input, payment-type and QR state is reset on every opening.
            PrepaidPaymentAmount = string.Empty;
            IsPrepaidAmountValid = true;
            PrepaidErrorMessage = string.Empty;
            PrepaidSelectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();
            IsPrepaidCashPayment = true;
            IsMarkingPrepaid = false;

            HasPrepaidVietQrCode = false;
            PrepaidVietQrCodeImage = null;
            IsPrepaidGeneratingQr = false;

            // Example: totalDisplay 200000 with prepaidAmount 50000 gives a maximum of 150000; a
            // null prepaidAmount counts as 0.
            decimal dueAmount = MerchantOrderObj.totalDisplay - (MerchantOrderObj.prepaidAmount ?? 0);
            PrepaidMaxAmountDisplay = FormatMoney(dueAmount);

            // The amount was just cleared, so this leaves the suggestion list empty.
            RefreshPrepaidSuggestedAmounts();

            IsPrepaidModalVisible = true;
        }

        [RelayCommand]
        private void ClosePrepaidModal()
        {
            IsPrepaidModalVisible = false;
        }

        [RelayCommand]
        private void SelectPrepaidCashPayment()
        {
            PrepaidSelectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();
            IsPrepaidCashPayment = true;
        }

        [RelayCommand]
        private void SelectPrepaidCardPayment()
        {
            PrepaidSelectedPaymentType = RestoPaymentType.RESTO_CARD.ToString();
            IsPrepaidCashPayment = false;
        }

        [RelayCommand]
        private void SetPrepaidAmount(string amount)
        {
            PrepaidPaymentAmount = amount;
            IsPrepaidAmountValid = true;
            PrepaidErrorMessage = string.Empty;
            // Changing the amount drops any generated prepaid QR, so no code from an earlier
            // amount stays on screen.
            HasPrepaidVietQrCode = false;
            PrepaidVietQrCodeImage = null;
            RefreshPrepaidSuggestedAmounts();
        }

        [RelayCommand]
        private void AppendPrepaidDigits(string digits)
        {
            // Appending "5" and then "00" to an empty amount gives "500".
            PrepaidPaymentAmount += digits;
            IsPrepaidAmountValid = true;
            PrepaidErrorMessage = string.Empty;
            HasPrepaidVietQrCode = false;
            PrepaidVietQrCodeImage = null;
            RefreshPrepaidSuggestedAmounts();
        }

        private void RefreshPrepaidSuggestedAmounts()
        {
            if (decimal.TryParse(PrepaidPaymentAmount, out decimal givingAmount) && givingAmount > 0)
            {
                PrepaidSuggestedAmounts = new ObservableCollection<string>(
                    SuggestAmounts(givingAmount).Select(a => a.ToString("0"))
                );
            }
            else
            {
                PrepaidSuggestedAmounts = new ObservableCollection<string>();
            }
        }

        /// <summary>
        /// Returns three rounded amounts at or above the given total, spaced by a step that grows
        /// with the total; only the two refresh methods above call it.
        /// </summary>
        private static List<decimal> SuggestAmounts(decimal total)
        {
            // Zero or negative totals give no suggestions.
            if (total <= 0) return new List<decimal>();

            // Amounts under 1000 are scaled up by 1000, so typing 85 is treated as 85000.
            if (total < 1000m) total *= 1000m;

            decimal step;
            // Step size by total: under 50000 it is 10000, under 200000 it is 50000, under 400000
            // it is 100000, under 600000 it is 200000, and otherwise 500000.
            if (total < 50000m)
                step = 10000m;
            else if (total < 200000m)
                step = 50000m;
            else if (total < 400000m)
                step = 100000m;
            else if (total < 600000m)
                step = 200000m;
            else
                step = 500000m;

            // Rounds up to the next multiple of the step and adds two more steps. For example, 85
            // becomes 85000 with step 50000, and ceil(1.7) = 2 gives 100000, 150000 and 200000. An
            // exact multiple such as 100000 stays first as 100000.
            decimal firstSuggestedAmount = Math.Ceiling(total / step) * step;
            return new List<decimal> { firstSuggestedAmount, firstSuggestedAmount + step, firstSuggestedAmount + 2 * step };
        }
    }
}
