/*
 * Part of the order detail view model. RefreshActionButtons turns the current order, the user's
 * account type and permissions, and SourcePage into the visibility flag of every action and print
 * button, plus the hourly-billing fields. The commands act on MerchantOrderObj through
 * _orderService. After a server update they usually replace MerchantOrderObj with the returned
 * order, call RefreshDisplayProperties and set ForceReloadOnBack. Busy flags such as
 * IsRevealingCustomerPhone, IsApprovingWebOrder and IsMarkingOrderReady stop a second run from
 * starting while one is in progress. The payment modal and the change-time modal have their fields
 * reset before they are shown, and ConfirmChangeOrderTimeAsync validates the modal input before
 * sending it.
 */
using System;
using System.Diagnostics;
using System.Linq;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;
using Ralvelia.Navigation;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using System.Text.Json;
using Ralvelia.ViewModels;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>
        /// Recomputes every flag from scratch on each call, reading IsOrderActive, IsOrderCanceled,
        /// IsOrderCompleted and SourcePage as they stand. Later steps overwrite earlier ones: the
        /// temporary-order rule and then the two page-specific blocks override whatever was
        /// computed before them.
        /// </summary>
        private void RefreshActionButtons(MerchantOrder order)
        {
            var state = GlobalCurrentUserState.Instance;
            var canSeePriceDetails = Helper.CheckPermission(state.Permissions, MerchantRolePermission.SEE_ORDER_PRICE_DETAILS, state.IsTurnOnMerchantRole);
            var isSubAccount = state.IsSubAccount == true;
            var isHoTroAccount = Helper.IsHoTroAccount(state.User);
            var isKDeliveryOrder = Helper.CheckKDeliveryOrder(order.orderSource);
            var isWebOrTaiQuanOrder = Helper.CheckWebOrTaiQuanOrder(order.orderSource);
            // This comparison is exact and case-sensitive, while the later SourcePage checks use
            // OrdinalIgnoreCase, so for these flags the value must match LichSu in case.
            var isLichSuDonHang = SourcePage == "LichSu";

            ShowDishFormulaButton = !isHoTroAccount && !isSubAccount && !Helper.IsMarketplaceOrder(order.orderSource);

            // A delivery can be requested only while no delivery ID is recorded; a partner object
            // with an empty deliveryID counts the same as no partner.
            var isDeliveryIdEmpty = order.deliveryPartner == null || string.IsNullOrEmpty(order.deliveryPartner.deliveryID);
            var isDeliveryButtonAllowed = !isHoTroAccount && Helper.IsSupportedOrderDelivery(order.orderSource) && !IsOrderCanceled && isDeliveryIdEmpty;

            // There are three alternative routes to the delivery button, all needing
            // isDeliveryButtonAllowed and a non-sub account: an order opened from history that is
            // not KDelivery, an active web or in-store order, or any KDelivery order on any page.
            ShowDeliveryButton = (isLichSuDonHang && !isSubAccount && !isKDeliveryOrder && isDeliveryButtonAllowed) ||
                                 (isWebOrTaiQuanOrder && IsOrderActive && !isSubAccount && isDeliveryButtonAllowed) ||
                                 (isKDeliveryOrder && !isSubAccount && isDeliveryButtonAllowed);
            ShowShareButton = true;

            var shouldShowReOrderFromHistory = isLichSuDonHang && !isSubAccount && !isKDeliveryOrder;
            var shouldShowReOrderFromWebOrTaiQuan = isWebOrTaiQuanOrder && !isSubAccount;
            var shouldShowReOrderForKDelivery = isKDeliveryOrder && !isSubAccount;

            // Every branch requires IsOrderCanceled, so re-order is offered only for canceled
            // orders; for example, an active web order opened from history shows no re-order
            // button.
            ShowReOrderButton = (shouldShowReOrderFromHistory && IsOrderCanceled) ||
                               (shouldShowReOrderFromWebOrTaiQuan && IsOrderCanceled) ||
                               (shouldShowReOrderForKDelivery && IsOrderCanceled);
            // Cancel is allowed when there is no delivery partner, or when the partner's
            // allowToCancel is exactly true; a null allowToCancel blocks it.
            var shouldShowCancelButton = isWebOrTaiQuanOrder && IsOrderActive && !isSubAccount && (order.deliveryPartner == null || order.deliveryPartner.allowToCancel == true);

            ShowCancelButton = shouldShowCancelButton;
            // Needs the merchant role switch to be on as well as the permission, and applies only
            // to completed web or in-store orders.
            ShowCancelCompletedButton = state.IsTurnOnMerchantRole == true &&
                               Helper.CheckPermission(state.Permissions, MerchantRolePermission.ALLOW_CANCEL_COMPLETED_RESTO_ORDER_ON_APP, state.IsTurnOnMerchantRole) &&
                               isWebOrTaiQuanOrder && IsOrderCompleted;
            ShowKDeliveryCancelButton = isKDeliveryOrder && !isSubAccount && IsOrderActive && (order.deliveryPartner == null || order.deliveryPartner.allowToCancel == true);

            var tableMapAllowsEdit = Helper.TableMapShowEditButton(order);
            var allowWebOrder = FeatureState.Instance.AllowDonHangTaiQuan;

            ShowEditButton = isWebOrTaiQuanOrder && IsOrderActive && !isSubAccount && tableMapAllowsEdit && allowWebOrder;

            ShowPrepaidButton = isWebOrTaiQuanOrder && IsOrderActive && !isSubAccount && !IsOrderCanceled &&
                               (Helper.IsOrderAtRestoOrWebsite(order.orderSource));

            ShowPayButton = isWebOrTaiQuanOrder && IsOrderActive && !isSubAccount && canSeePriceDetails;

            var isAtTaiQuanPage = string.Equals(SourcePage, "TaiQuan", StringComparison.OrdinalIgnoreCase);
            ShowCompleteOrderButton = Helper.CheckTaiQuanOrder(order.orderSource) && IsOrderCompleted && isAtTaiQuanPage && !isSubAccount;

            ShowKDeliveryActionButton = isKDeliveryOrder && !isSubAccount && IsOrderActive;
            KDeliveryActionLabel = isKDeliveryOrder ? Helper.GetKDeliveryActionLabel(order) : string.Empty;

            var isAtTaiQuanOrDonHangMoi = string.Equals(SourcePage, "DonHangMoi", StringComparison.OrdinalIgnoreCase) ||
                                          (isAtTaiQuanPage && Helper.IsOrderAtWebsite(order.orderSource));
            ShowApproveWebOrderButton = (order.temporaryOrder == true) && isAtTaiQuanOrDonHangMoi;

            // A temporary order never shows delivery or pay, whatever was computed above; this
            // must stay after those assignments to take effect.
            if (order.temporaryOrder == true)
            {
                ShowDeliveryButton = false;
                ShowPayButton = false;
            }

            // _markedReadyOrderId is compared ordinally with the current order ID, so the button
            // stays hidden for an order already marked here, and it comes back for a different
            // order that is still in status MOI.
            ShowMarkOrderReadyButton = order.orderStatus == MerchantOrderStatus.MOI &&
                                       !string.Equals(_markedReadyOrderId, order.orderId, StringComparison.Ordinal) &&
                                       Helper.IsFoodAppOrder(order.orderSource) &&
                                       Helper.IsSupportedOrderReady(order.orderSource);

            // Taken from the flags as they stand at this point; the page-specific blocks below
            // clear it outright rather than recomputing it.
            ShowActionButtons = ShowCancelButton || ShowCancelCompletedButton || ShowEditButton || ShowPayButton || ShowDeliveryButton || ShowReOrderButton || ShowCompleteOrderButton || ShowDishFormulaButton || ShowShareButton || ShowPrepaidButton || ShowKDeliveryCancelButton || ShowKDeliveryActionButton || ShowApproveWebOrderButton || ShowMarkOrderReadyButton;

            var printerSetting = state.PrinterSetting;
            var printerLabelSetting = state.PrinterLabelSetting;
            var additionalPrinters = state.AdditionPrinterSettings;
            var additionalLabelPrinters = state.AdditionPrinterLabelSettings;

            // The receipt target accepts any non-empty additional printer list, even one whose
            // entries lack an IP, while the staff and label targets need at least one entry with
            // an IP. For example, a list holding one printer with an empty ip makes
            // hasReceiptPrintTarget true and hasStaffPrintTarget false.
            var hasReceiptPrintTarget = (printerSetting != null && !string.IsNullOrEmpty(printerSetting.ip))
                || (additionalPrinters != null && additionalPrinters.Count > 0);
            var hasStaffPrintTarget = (!string.IsNullOrEmpty(printerSetting?.ip))
                || (additionalPrinters != null && additionalPrinters.Any(a => a != null && !string.IsNullOrEmpty(a.ip)));
            var hasLabelPrintTarget = (printerLabelSetting != null && !string.IsNullOrEmpty(printerLabelSetting.ip))
                || (additionalLabelPrinters != null && additionalLabelPrinters.Any(a => a != null && !string.IsNullOrEmpty(a.ip)));
            ShowPrintButtons = hasReceiptPrintTarget || hasLabelPrintTarget;
            ShowPrintEditedButton = order.orderEdited == true && (hasStaffPrintTarget || hasLabelPrintTarget);
            // Cancel slips need a receipt target and a canceled order. The order must then be an
            // IsSpfOrder source on any page, or a resto/website order viewed from LichSu, matched
            // here regardless of case.
            ShowPrintCancelButton = hasReceiptPrintTarget && Helper.IsCancelOrder(order.orderStatus) && (Helper.IsSpfOrder(order.orderSource) || (Helper.IsOrderAtRestoOrWebsite(order.orderSource) && string.Equals(SourcePage, "LichSu", StringComparison.OrdinalIgnoreCase)));
            ShowPrintLabelButton = hasLabelPrintTarget;
            ShowPrintLabelAllButton = hasLabelPrintTarget;

            // The review and stock-history views hide printing, the main order actions and the
            // driver section. They leave the delivery, re-order, prepaid, share, formula and
            // KDelivery flags as computed above.
            if (string.Equals(SourcePage, "ReviewFromFoodAppDetail", StringComparison.OrdinalIgnoreCase)
                || string.Equals(SourcePage, "LichSuKiemKho", StringComparison.OrdinalIgnoreCase))
            {
                ShowPrintButtons = false;
                ShowPrintEditedButton = false;
                ShowPrintCancelButton = false;
                ShowPrintLabelButton = false;
                ShowPrintLabelAllButton = false;
                ShowActionButtons = false;
                ShowCancelButton = false;
                ShowCancelCompletedButton = false;
                ShowEditButton = false;
                ShowPayButton = false;
                ShowCompleteOrderButton = false;
                ShowApproveWebOrderButton = false;
                ShowMarkOrderReadyButton = false;
                ShowDriverSection = false;
                ShowDriverReviewButton = false;
                ShowDriverPlatformRating = false;
                ShowDriverInfo = false;
            }

            // The customer-analysis view hides every action and print flag but leaves the driver
            // flags untouched.
            if (string.Equals(SourcePage, "CustomerAnalysisDetail", StringComparison.OrdinalIgnoreCase))
            {
                ShowPrintButtons = false;
                ShowPrintEditedButton = false;
                ShowPrintCancelButton = false;
                ShowPrintLabelButton = false;
                ShowPrintLabelAllButton = false;
                ShowActionButtons = false;
                ShowCancelButton = false;
                ShowCancelCompletedButton = false;
                ShowEditButton = false;
                ShowPayButton = false;
                ShowCompleteOrderButton = false;
                ShowApproveWebOrderButton = false;
                ShowMarkOrderReadyButton = false;
                ShowKDeliveryActionButton = false;
                ShowKDeliveryCancelButton = false;
                ShowDeliveryButton = false;
                ShowReOrderButton = false;
                ShowPrepaidButton = false;
                ShowShareButton = false;
                ShowDishFormulaButton = false;
            }

            // items may be null; the ?. combined with == true makes a null list count as having no
            // hourly items.
            var hasChargingByTimeUsageItems = order.items?.Any(i => i.chargingByTimeUsage == true) == true;
            // The billing section shows only while the amount is unfinalized and the order is
            // neither completed nor canceled. CanChangeOrderTime, below, stays true after
            // completion as long as the order is not canceled and the permission is granted.
            ShowTimeUsageBillingSection = hasChargingByTimeUsageItems && order.orderAmountFinalized != true && !IsOrderCompleted && !IsOrderCanceled;
            IsOrderAmountFinalized = order.orderAmountFinalized == true;
            OrderStartTimeDisplay = FormatTimeOnly(order.orderStartTime);
            OrderEndTimeDisplay = FormatTimeOnly(order.orderEndTime);
            HourUsageDisplay = FormatHourUsage(order.hourUsage);
            RefreshComboHourlySection(order);
            CanChangeOrderTime = hasChargingByTimeUsageItems && !IsOrderCanceled &&
                                 Helper.CheckPermission(state.Permissions, MerchantRolePermission.ALLOW_CHANGE_ORDER_TIME_TAI_QUAN, state.IsTurnOnMerchantRole);
        }

        [RelayCommand]
        private async Task RevealSpfPhoneAsync()
        {
            // Returns early while a reveal is already running, so overlapping clicks send only one
            // request.
            if (MerchantOrderObj == null || IsRevealingCustomerPhone || !ShowRevealSpfPhoneButton)
                return;

            var state = GlobalCurrentUserState.Instance;
            var spfConnectors = state.ConnectorsSpf;
            if (spfConnectors == null || spfConnectors.Count == 0)
            {
                ShowSnackbarMessage("Chưa thể hiển thị SĐT");
                return;
            }

            // The connector must match both the order's connectorIdx and its
            // connectorMerchantName; the first match is used.
            var connector = spfConnectors.FirstOrDefault(c =>
                c.connectorIdx == MerchantOrderObj.connectorIdx &&
                c.merchantName == MerchantOrderObj.connectorMerchantName);
            if (connector == null)
            {
                ShowSnackbarMessage("Chưa thể hiển thị SĐT");
                return;
            }

            IsRevealingCustomerPhone = true;
            try
            {
                // Unset settings fall back to false, to 0 reuse times, and to 5 for
                // NumberOfSecondV.
                var fullPhone = await HelperForSPF.RevealSpfPhoneAsync(
                    connector.HeadersMap,
                    connector.merchantId ?? string.Empty,
                    connector.merchantTokenKey,
                    MerchantOrderObj.orderId,
                    state.SpfClientSign ?? false,
                    state.SpfClientSignReuseTimes ?? 0,
                    state.UsingSpfAlternativeProvider ?? false,
                    state.UsingSpfGateway ?? false,
                    state.UsingSpfThirdV ?? false,
                    state.UsingSpfSecondV ?? false,
                    state.NumberOfSecondV ?? 5,
                    state.UsingSpfFourNa ?? false);

                if (!string.IsNullOrWhiteSpace(fullPhone))
                {
                    CustomerPhone = fullPhone;
                    // The phone is also written into the order's customer, so later reads of
                    // MerchantOrderObj see it.
                    if (MerchantOrderObj.customer != null)
                        MerchantOrderObj.customer.mobileNumber = fullPhone;
                    ShowRevealSpfPhoneButton = false;
                    ShowCustomerPhoneChip = true;
                    ShowSnackbarMessage("Đã hiển thị SĐT");
                    // The server update is started without being awaited, so the UI has already
                    // changed and an exception from this call is not caught by the catch below.
                    _ = _orderService.UpdateCustomerInfoAsync(
                        MerchantOrderObj.orderId,
                        MerchantOrderObj.customer?.name ?? string.Empty,
                        fullPhone,
                        MerchantOrderObj.orderSource.ToString());
                }
                else
                {
                    ShowSnackbarMessage("Chưa thể hiển thị SĐT");
                }
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể hiển thị SĐT lúc này");
            }
            finally
            {
                IsRevealingCustomerPhone = false;
            }
        }

        [RelayCommand]
        private void OpenRatingInfoModal() => IsRatingInfoModalVisible = true;

        [RelayCommand]
        private void CloseRatingInfoModal() => IsRatingInfoModalVisible = false;

        [RelayCommand]
        private void CopyToClipboard(string value)
        {
            // Blank or whitespace text is ignored without any message.
            if (string.IsNullOrWhiteSpace(value))
                return;

            try
            {
                // Clipboard.SetText can throw when another process holds the clipboard; that case
                // shows the failure snackbar instead of crashing.
                Clipboard.SetText(value);
                ShowSnackbarMessage("Đã sao chép");
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể sao chép");
            }
        }

        [RelayCommand]
        private void EditPaymentType()
        {
            if (MerchantOrderObj == null)
                return;

            // The checks run in order: KDelivery orders stop with a message, then the in-app
            // dialog opens when allowed, and otherwise an external web page is opened through the
            // shell.
            try
            {
                if (Helper.IsKDeliveryOrder(MerchantOrderObj.orderSource))
                {
                    ShowSnackbarMessage("Đơn KDelivery: tính năng chưa phát triển");
                    return;
                }

                if (CanEditCompletedRestoOrderPaymentInApp)
                {
                    OpenUpdatePaymentMethodForRestoDialog();
                    return;
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://store.example/dashboard/store-report/order-history/",
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể mở trang đổi phương thức thanh toán");
            }
        }

        private void OpenUpdatePaymentMethodForRestoDialog()
        {
            // Does nothing while a dialog is already open on the DetailDialog host, so two dialogs
            // never stack there.
            if (MerchantOrderObj == null || DialogHost.IsDialogOpen("DetailDialog"))
                return;

            var dialog = new UpdatePaymentMethodForRestoOrderVM(
                MerchantOrderObj,
                _orderService,
                HandleRestoPaymentMethodChanged,
                () => DialogHost.Close("DetailDialog"));

            DialogHost.Show(new Views.Dialogs.UpdatePaymentMethodForRestoOrderDialog
            {
                DataContext = dialog
            }, "DetailDialog");
        }

        /// <summary>
        /// Passed to the dialog's view model as its change callback. It replaces the page's order
        /// with the updated one and refreshes all display properties from it.
        /// </summary>
        private void HandleRestoPaymentMethodChanged(MerchantOrder updatedOrder)
        {
            MerchantOrderObj = updatedOrder;
            ForceReloadOnBack = true;
            RefreshDisplayProperties();
            ShowSnackbarMessage("Cập nhật phương thức thanh toán thành công");
        }

        [RelayCommand]
        private async Task ApproveWebOrderAsync()
        {
            if (MerchantOrderObj == null || string.IsNullOrEmpty(MerchantOrderObj.orderId) || IsApprovingWebOrder)
                return;

            // IsApprovingWebOrder is cleared only on the failure paths; after a successful
            // approval the page navigates back with GoBack(true) and the flag stays set on this
            // instance.
            IsApprovingWebOrder = true;
            try
            {
                var success = await _orderService.ApproveWebOrderAsync(MerchantOrderObj.orderId);
                if (!success)
                {
                    ShowSnackbarMessage("Không thể phê duyệt đơn hàng");
                    IsApprovingWebOrder = false;
                    return;
                }

                ShowSnackbarMessage("Đã phê duyệt đơn hàng");
                ForceReloadOnBack = true;
                _navigationService?.GoBack(true);
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể phê duyệt đơn hàng");
                IsApprovingWebOrder = false;
            }
        }

        [RelayCommand]
        private async Task MarkOrderReadyAsync()
        {
            // The order is captured locally so the whole run uses the same object even if
            // MerchantOrderObj is replaced meanwhile.
            var order = MerchantOrderObj;
            if (order == null || string.IsNullOrEmpty(order.orderId) || IsMarkingOrderReady
                || !Helper.IsFoodAppOrder(order.orderSource) || !Helper.IsSupportedOrderReady(order.orderSource))
                return;

            IsMarkingOrderReady = true;
            try
            {
                var success = await _orderService.MarkOrderReadyAsync(order);
                if (success)
                {
                    // The ID is recorded before RefreshActionButtons runs so that refresh keeps
                    // the button hidden. The local order is not reloaded here and may still be in
                    // status MOI.
                    _markedReadyOrderId = order.orderId;
                    ShowMarkOrderReadyButton = false;
                    RefreshActionButtons(order);
                    ForceReloadOnBack = true;
                    ShowSnackbarMessage("Đã đánh dấu đơn sẵn sàng");
                    return;
                }

                ShowSnackbarMessage("Không thể đánh dấu đơn này đã sẵn sàng");
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể đánh dấu đơn này đã sẵn sàng");
            }
            finally
            {
                IsMarkingOrderReady = false;
            }
        }

        [RelayCommand]
        private void OpenContactSubscribeQrOffline()
        {
            // The contact link comes from user state and opens in the default browser through the
            // shell; a blank link shows a message instead.
            var url = GlobalCurrentUserState.Instance.Contact_us_link;
            if (string.IsNullOrWhiteSpace(url))
            {
                ShowSnackbarMessage("Chưa có liên kết liên hệ");
                return;
            }

            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
                ShowSnackbarMessage("Không thể mở liên kết");
            }
        }

        [RelayCommand]
        private async Task OpenPaymentModal()
        {
            if (MerchantOrderObj == null) return;

            // Hourly items whose amount is not finalized must be finalized before payment; the
            // user is asked and can continue only by accepting.
            var hasUnfinalizedChargingByTime = MerchantOrderObj.items?.Any(i => i.chargingByTimeUsage == true) == true
                                               && MerchantOrderObj.orderAmountFinalized != true;

            if (hasUnfinalizedChargingByTime)
            {
                var result = System.Windows.MessageBox.Show(
                    "Đơn hàng có món tính theo giờ chưa được chốt giá. Bạn có muốn chốt giá cuối trước khi thanh toán không?",
                    "Chốt giá trước khi thanh toán?",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (result == MessageBoxResult.Yes)
                {
                    var request = new RestoOrderInfoDto
                    {
                        orderId = MerchantOrderObj.orderId,
                        temporary = false
                    };

                    // An exception from the finalize call is swallowed and leaves updatedOrder
                    // null, so a null result and a failure both show the same message and stop the
                    // payment flow.
                    MerchantOrder updatedOrder = null;
                    try
                    {
                        updatedOrder = await _orderService.CalculateFinalOrderAmountAsync(request);
                    }
                    catch
                    {
                    }
                    if (updatedOrder != null)
                    {
                        MerchantOrderObj = updatedOrder;
                        RefreshDisplayProperties();
                    }
                    else
                    {
                        ShowSnackbarMessage("Không thể chốt giá. Vui lòng thử lại.");
                        return;
                    }
                }
                else
                {
                    return;
                }
            }

            // Computed after any finalization above, so the modal uses the updated order's amount.
            decimal total = GetPaymentDueAmountForCurrentOrder();

            // Prefills the amount given with the full total formatted without decimals, and marks
            // it valid so the modal opens without an error.
            CustomerGivingAmount = total.ToString("0");
            IsCustomerGivingAmountValid = true;
            PaymentModalTotalHeading = IsOrderWithShipperAndCOD() ? "Thu COD" : "Tổng cộng";
            PaymentModalTotalAmountDisplay = FormatMoney(total);

            // An order already paid preselects the card/transfer option (segment 1); otherwise
            // cash (segment 0) is preselected.
            if (Helper.IsAlreadyPaid(MerchantOrderObj.restoPaymentStatus))
            {
                SelectedPaymentType = RestoPaymentType.RESTO_CARD.ToString();
                PaymentSegmentIndex = 1;
            }
            else
            {
                SelectedPaymentType = RestoPaymentType.RESTO_CASH.ToString();
                PaymentSegmentIndex = 0;
            }

            OtherPaymentSubOption = OtherPaymentSubOption.Momo;

            // Reset first and then SetTotal, so the split-payment state starts from this order's
            // total on every opening.
            MultiPayment.Reset();
            MultiPayment.SetTotal(total);
            RaiseMultiPaymentDependentProperties();

            // Reset dynamic QR state
            HasDynamicQrCode = false;
            DynamicQrCodeImage = null;
            ShowPaymentSuccessIcon = false;
            IsGeneratingDynamicQr = false;
            HasPaymentVietQrCode = false;
            PaymentVietQrCode = string.Empty;
            PaymentVietQrCodeImage = null;
            IsGeneratingPaymentVietQr = false;
            IsManualCompleteModalVisible = false;
            CompleteMerchantStaff = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            IsCompleteMerchantStaffValid = true;
            ShowCashDrawerResult = false;
            IsCashDrawerOpening = false;
            CashDrawerOpenedSuccessfully = false;

            var state = GlobalCurrentUserState.Instance;
            var appSettings = state.AppSetings;
            var vietQrConfig = state.VietQrConfiguration;

            var isAllowingDynamicQR = Helper.IsAllowingDynamicQRPayment(appSettings);
            // Dynamic QR takes priority: the offline QR section shows only when dynamic QR is off
            // and the configuration has an account number. With dynamic QR on, the label is "CK đa
            // năng"; off with an account number, "Chuyển khoản"; with neither, "Thẻ / Chuyển
            // khoản".
            var hasVietQrOffline = vietQrConfig != null && !string.IsNullOrEmpty(vietQrConfig.accountNo) && !isAllowingDynamicQR;

            ShowDynamicQrSection = isAllowingDynamicQR;
            ShowVietQrOfflineSection = hasVietQrOffline;
            CardPaymentOptionText = isAllowingDynamicQR ? "CK đa năng" : hasVietQrOffline ? "Chuyển khoản" : "Thẻ / Chuyển khoản";

            RefreshPaymentModalManualCompleteButton();
            CalculateExchange();
            IsPaymentModalVisible = true;
            RefreshPaymentModalManualCompleteButton();

            // The dialog binds to this view model itself, so it reads the fields reset above.
            DialogHost.Show(new Views.Dialogs.DetailPaymentDialog { DataContext = this }, "DetailDialog");
        }

        [RelayCommand]
        private async Task PreviewTimeUsageBilling()
        {
            if (MerchantOrderObj == null) return;

            IsCalculatingTimeUsage = true;
            try
            {
                // This is the same request FinalizeTimeUsageBilling sends, but with temporary set
                // to true and no confirmation prompt; the returned order replaces the current one.
                var request = new RestoOrderInfoDto
                {
                    orderId = MerchantOrderObj.orderId,
                    temporary = true
                };
                var updatedOrder = await _orderService.CalculateFinalOrderAmountAsync(request);
                if (updatedOrder != null)
                {
                    MerchantOrderObj = updatedOrder;
                    RefreshDisplayProperties();
                }
                else
                {
                    ShowSnackbarMessage("Không thể tính tiền. Vui lòng thử lại.");
                }
            }
            catch
            {
                ShowSnackbarMessage("Không thể tính tiền. Vui lòng thử lại.");
            }
            finally
            {
                IsCalculatingTimeUsage = false;
            }
        }

        [RelayCommand]
        private async Task FinalizeTimeUsageBilling()
        {
            if (MerchantOrderObj == null) return;

            var result = System.Windows.MessageBox.Show(
                "Xác nhận chốt giá dựa trên thời gian sử dụng thực tế? Sau khi chốt, giá sẽ không thay đổi nữa.",
                "Chốt giá cuối",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            // Any answer other than Yes cancels without sending a request.
            if (result != MessageBoxResult.Yes) return;

            IsCalculatingTimeUsage = true;
            try
            {
                var request = new RestoOrderInfoDto
                {
                    orderId = MerchantOrderObj.orderId,
                    temporary = false
                };
                var updatedOrder = await _orderService.CalculateFinalOrderAmountAsync(request);
                if (updatedOrder != null)
                {
                    MerchantOrderObj = updatedOrder;
                    RefreshDisplayProperties();
                    ShowSnackbarMessage("Đã chốt giá cuối thành công");
                }
                else
                {
                    ShowSnackbarMessage("Không thể chốt giá. Vui lòng thử lại.");
                }
            }
            catch
            {
                ShowSnackbarMessage("Không thể chốt giá. Vui lòng thử lại.");
            }
            finally
            {
                IsCalculatingTimeUsage = false;
            }
        }

        [RelayCommand]
        private void OpenChangeOrderTimeModal()
        {
            if (MerchantOrderObj == null) return;

            ChangeTimeEmployeeName = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            ChangeTimeEmployeeNameError = false;

            // A missing start time defaults to now. The end time is copied as is and may be null,
            // which leaves the end-date toggle off.
            ChangeTimeStartDate = MerchantOrderObj.orderStartTime ?? DateTime.Now;

            ChangeTimeEndDate = MerchantOrderObj.orderEndTime;
            HasChangeTimeEndDate = ChangeTimeEndDate.HasValue;

            // Records whether the order had an end time when the modal opened, separately from the
            // editable ChangeTimeEndDate.
            OriginalOrderHasEndTime = MerchantOrderObj.orderEndTime.HasValue;

            IsComboTimeChangeMode = false;
            IsChangeOrderTimeModalVisible = true;
        }

        [RelayCommand]
        private void OpenChangeComboOrderTimeModal()
        {
            if (MerchantOrderObj == null) return;

            ChangeTimeEmployeeName = GlobalCurrentUserState.Instance.StaffName ?? string.Empty;
            ChangeTimeEmployeeNameError = false;

            ChangeTimeStartDate = MerchantOrderObj.orderStartTime ?? DateTime.Now;

            // Combo mode edits only the start time, so the end time and its toggle are cleared and
            // the original end time is treated as absent.
            ChangeTimeEndDate = null;
            HasChangeTimeEndDate = false;
            OriginalOrderHasEndTime = false;

            IsComboTimeChangeMode = true;
            IsChangeOrderTimeModalVisible = true;
        }

        [RelayCommand]
        private void CloseChangeOrderTimeModal()
        {
            IsChangeOrderTimeModalVisible = false;
        }

        [RelayCommand]
        private void ClearChangeTimeEndDate()
        {
            ChangeTimeEndDate = null;
            HasChangeTimeEndDate = false;
        }

        [RelayCommand]
        private void SetChangeTimeEndDateNow()
        {
            ChangeTimeEndDate = DateTime.Now;
            HasChangeTimeEndDate = true;
        }

        [RelayCommand]
        private async Task ConfirmChangeOrderTimeAsync()
        {
            if (MerchantOrderObj == null) return;

            // Reset validation
            ChangeTimeEmployeeNameError = false;
            ChangeTimeStartDateError = false;
            ChangeTimeEndDateError = false;

            var hasError = false;

            if (string.IsNullOrWhiteSpace(ChangeTimeEmployeeName))
            {
                ChangeTimeEmployeeNameError = true;
                hasError = true;
            }

            // Rejects the default DateTime and any year before 2000.
            if (ChangeTimeStartDate == default || ChangeTimeStartDate.Year < 2000)
            {
                ChangeTimeStartDateError = true;
                hasError = true;
            }

            // The end time must be strictly after the start, so equal times fail. The check is
            // skipped in combo mode or when no end time is set.
            if (!IsComboTimeChangeMode && HasChangeTimeEndDate && ChangeTimeEndDate.HasValue)
            {
                if (ChangeTimeEndDate.Value <= ChangeTimeStartDate)
                {
                    ChangeTimeEndDateError = true;
                    hasError = true;
                }
            }

            if (hasError)
                return;

            IsChangingOrderTime = true;

            try
            {
                // Times are sent in UTC using the round-trip "o" format. orderEndTime is null in
                // combo mode or when there is no end date. notRecalculateFinalAmount is true only
                // in combo mode and null otherwise.
                var request = new RestoOrderChangeTimeRequest
                {
                    orderId = MerchantOrderObj.orderId,
                    merchantStaff = ChangeTimeEmployeeName.Trim(),
                    orderStartTime = ChangeTimeStartDate.ToUniversalTime().ToString("o"),
                    orderEndTime = IsComboTimeChangeMode || !ChangeTimeEndDate.HasValue
                        ? null
                        : ChangeTimeEndDate.Value.ToUniversalTime().ToString("o"),
                    notRecalculateFinalAmount = IsComboTimeChangeMode ? true : null,
                };

                var updatedOrder = await _orderService.ChangeOrderTimeAsync(request);

                if (updatedOrder != null)
                {
                    MerchantOrderObj = updatedOrder;
                    RefreshDisplayProperties();
                    // On failure the modal stays open, so the user can correct the input and try
                    // again.
                    IsChangeOrderTimeModalVisible = false;
                    ForceReloadOnBack = true;
                    ShowSnackbarMessage("Đã cập nhật thời gian thành công");
                }
                else
                {
                    ShowSnackbarMessage("Không thể cập nhật thời gian. Vui lòng thử lại.");
                }
            }
            catch
            {
                ShowSnackbarMessage("Không thể cập nhật thời gian. Vui lòng thử lại.");
            }
            finally
            {
                IsChangingOrderTime = false;
            }
        }
    }
}
