/*
 * Loads a MerchantOrder handed over by navigation into the detail page and recomputes every bound
 * display property from it. LoadOrder is the entry point. A null parameter means the page was
 * shown again without a new order, so the current order is either refreshed from the server or
 * only re-rendered. Otherwise LoadOrder records SourcePage and the order, calls
 * RefreshDisplayProperties, and may start delivery polling or open the payment modal.
 * RefreshDisplayProperties reads the GlobalCurrentUserState singleton together with
 * MerchantOrderObj, sets flags, texts and collections, then calls the section refreshers. The
 * relay commands open the review pages, the invoice modal and the invoice portal URL.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views.Pages;
using Newtonsoft.Json;
using System.Text.Json;
using System.Windows.Threading;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Web.WebView2.Wpf;
using Newtonsoft.Json;
using QRCoder;
using MediaColor = System.Windows.Media.Color;
using System.Windows;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Newtonsoft.Json;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>
        /// Two kinds of call reach here. A null parameter keeps the current order. A non-null
        /// parameter replaces it and, apart from the customer-analysis case, also sets up delivery
        /// polling and the payment modal.
        /// </summary>
        public void LoadOrder(DetailNavigationParameter parameter)
        {
            // Re-entry without a new order. If there is no current order, nothing happens.
            if (parameter == null)
            {
                if (MerchantOrderObj != null)
                {
                    // When the review navigation state reports a mutation, the page hands over to
                    // the server refresh and returns without recomputing here. Otherwise the
                    // existing order is only re-rendered.
                    if (DetailReviewNavigationState.ConsumeOrderMutated())
                    {
#pragma warning disable CS4014
                        RefreshCurrentOrderFromServerAsync();
#pragma warning restore CS4014
                        return;
                    }

                    RefreshDisplayProperties();
                }
                return;
            }
            // SourcePage is set before any refresh because later visibility rules (electronic
            // invoice section, customer analysis button) read it. The delivery page opened from
            // here returns with SourcePage "Detail"; the page the order was opened from is kept.
            if (parameter.SourcePage != "Detail" || string.IsNullOrEmpty(SourcePage))
                SourcePage = parameter.SourcePage;
            // SourcePage has already been updated at this point. A null order therefore leaves the
            // previous MerchantOrderObj and its display untouched.
            MerchantOrder order = parameter.MerchantOrder;
            if (order == null) return;

            MerchantOrderObj = order;

            // Critical Check: If from CustomerAnalysisDetail, ensure items are fully loaded
            if (SourcePage == "CustomerAnalysisDetail")
            {
                // Orders opened from customer analysis without items get a full fetch, and that
                // method re-renders in its finally block. Orders that already have items re-render
                // directly. In both cases the early return skips delivery polling and the payment
                // modal.
                if (order.items == null || order.items.Count == 0)
                {
#pragma warning disable CS4014
                    // Not awaited. The page shows nothing new for this order until the fetch
                    // completes and RefreshDisplayProperties runs.
                    FetchFullOrderForCustomerAnalysisAsync(order);
#pragma warning restore CS4014
                }
                else
                {
                    RefreshDisplayProperties();
                }
                return;
            }

            // Display properties are computed before polling starts. The payment modal therefore
            // opens over a page that already reflects this order.
            RefreshDisplayProperties();

            // Polling runs whenever a delivery partner exists, whether or not one has been
            // assigned yet. The order and delivery IDs are stored first so the polling has
            // something to track.
            if (Helper.ExistDeliveryPartnerNotAssigned(order.deliveryPartner) ||
                Helper.ExistDeliveryPartnerAssigned(order.deliveryPartner))
            {
                _pollingOrderId = order.orderId;
                // Null-conditional access, so a missing deliveryPartner stores a null delivery ID
                // instead of throwing.
                _pollingDeliveryId = order.deliveryPartner?.deliveryID;
                UpdateDeliveryDetailsAsync();
                StartDeliveryPolling();
            }
            // OpenPayment only takes effect on this full-load path. It does not apply to re-entry
            // or to the customer-analysis path.
            if (parameter.OpenPayment)
            {
                OpenPaymentModal();
            }
        }

        [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
        private void NavigateDriverReview()
        {
            // Both the navigation service and an order are required. Without either, the command
            // does nothing.
            if (_navigationService == null || MerchantOrderObj == null) return;
            _navigationService.NavigateTo<DriverReviewPage, Models.MerchantOrder>(MerchantOrderObj);
        }

        /// <summary>
        /// Điều hướng đến màn hình đánh giá khách hàng
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
        private void NavigateCustomerReview()
        {
            // Uses the same guard as the driver review. The current order object is passed as the
            // navigation parameter.
            if (_navigationService == null || MerchantOrderObj == null) return;
            _navigationService.NavigateTo<CustomerReviewPage, Models.MerchantOrder>(MerchantOrderObj);
        }

        /// <summary>
        /// Mở modal thông tin hoá đơn của đơn hàng.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
        private void NavigateInvoiceInfo()
        {
            // The modal is filled from the current order before it is made visible, so it never
            // opens showing another order's data.
            if (MerchantOrderObj == null) return;
            PopulateInvoiceInfoModal(MerchantOrderObj);
            IsInvoiceInfoModalVisible = true;
        }

        /// <summary>
        /// Đóng modal hoá đơn.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
        private void CloseInvoiceInfoModal()
        {
            IsInvoiceInfoModalVisible = false;
        }

        /// <summary>
        /// Mở URL portal hoá đơn trong trình duyệt hệ thống.
        /// </summary>
        [CommunityToolkit.Mvvm.Input.RelayCommandAttribute]
        private void OpenInvoiceViewerUrl()
        {
            // Nothing is opened when there is no URL.
            if (string.IsNullOrEmpty(InvoiceViewerUrl)) return;
            try
            {
                // UseShellExecute lets the operating system open the URL with its default handler.
                // Any exception is swallowed, so a failure leaves the UI unchanged.
                Process.Start(new ProcessStartInfo
                {
                    FileName = InvoiceViewerUrl,
                    UseShellExecute = true,
                });
            }
            catch
            {
                // Không mở được thì bỏ qua, không gây lỗi UI
            }
        }

        /// <summary>
        /// Looks the key up in InvoiceProviderLabels. An unknown key is shown unchanged, and null
        /// or empty gives an empty label.
        /// </summary>
        private static string GetProviderLabel(string provider)
        {
            if (string.IsNullOrEmpty(provider)) return "";
            return InvoiceProviderLabels.TryGetValue(provider, out var label) ? label : provider;
        }

        /// <summary>
        /// The check trims and ignores case. For example, " Yes " becomes "yes" and counts as
        /// signed. Values such as "false", "0" or any other text count as unsigned.
        /// </summary>
        private static bool IsSignedInvoice(string autoSign)
        {
            if (string.IsNullOrEmpty(autoSign)) return false;
            var normalized = autoSign.Trim().ToLowerInvariant();
            return normalized == "true" || normalized == "1" || normalized == "signed" || normalized == "y" || normalized == "yes";
        }
        /// <summary>
        /// Rebuilds every display property from MerchantOrderObj in one pass. It is safe to call
        /// repeatedly, and it is a no-op when no order is loaded.
        /// </summary>
        private void RefreshDisplayProperties()
        {
            var order = MerchantOrderObj;
            if (order == null) return;

            // The singleton is read on each call, so changes to permissions or settings show up on
            // the next refresh.
            var currentState = GlobalCurrentUserState.Instance;
            var appSettings = currentState.AppSetings;
            var currentUser = currentState.User;

            bool isTurnOnPrintedCount = Helper.IsTurnOnPrintedCount(currentUser, appSettings);

            IsHoTroAccount = Helper.IsHoTroAccount(currentUser);

            // Computed early because the QR-offline flag and the completed-prepaid section further
            // down both depend on it.
            CanSeeOrderPriceDetails = Helper.CheckPermission(currentState.Permissions,
                MerchantRolePermission.SEE_ORDER_PRICE_DETAILS, currentState.IsTurnOnMerchantRole);

            // Transform properties
            OrderSourceDisplay = Helper.DisplayOrderSource(order);
            OrderStatusDisplay = Helper.TranslateStatus(order.orderStatus);
            PrintStatusDisplay = Helper.TranslatePrint(order.printStatus, order.printBillCount, isTurnOnPrintedCount);
            PrintLabelStatusDisplay = Helper.TranslatePrint(order.printLabelStatus, order.printLabelCount, isTurnOnPrintedCount);
            // Missing times become empty strings rather than null. ShowPickupTime below relies on
            // this to detect a missing pickup time.
            OrderTimeDisplay = order.orderTime?.ToString("HH:mm dd/MM/yyyy") ?? "";
            PickupTimeDisplay = order.pickupTime?.ToString("HH:mm dd/MM/yyyy") ?? "";
            CompleteTimeDisplay = order.completeTime?.ToString("HH:mm dd/MM/yyyy") ?? "";
            CanceledTimeDisplay = order.canceledTime?.ToString("HH:mm dd/MM/yyyy") ?? "";
            TotalDisplay = FormatMoney(order.totalDisplay);
            SubTotalDisplay = FormatMoney(order.subTotalDisplay);
            bool hasPrepaidAmount = order.prepaidAmount != null && order.prepaidAmount > 0;
            bool isCancelOrder = Helper.IsCancelOrder(order.orderStatus);
            bool isOrderCompleted = order.orderStatus == MerchantOrderStatus.HOAN_THANH;
            // For a completed order, the remaining amount is the full total. Otherwise the prepaid
            // amount is subtracted, and a null prepaid counts as zero. Example: total 200000 and
            // prepaid 50000 give 150000 while the order is open, and 200000 once it is complete.
            decimal remainingAmountValue = isOrderCompleted
                ? order.totalDisplay
                : order.totalDisplay - (order.prepaidAmount ?? decimal.Zero);
            RemainingAmountDisplay = FormatMoney(remainingAmountValue);
            PrepaidAmountDisplay = hasPrepaidAmount
                ? FormatMoney(order.prepaidAmount!.Value)
                : string.Empty;
            // Prepaid rows disappear once the order is complete. The total-before-prepaid row is
            // also hidden for cancelled orders.
            ShowPrepaidInfo = hasPrepaidAmount && !isOrderCompleted;
            ShowTotalBeforePrepaidInfo = hasPrepaidAmount && !isOrderCompleted && !isCancelOrder;
            TotalBeforePrepaidDisplay = FormatMoney(order.totalDisplay);
            // The fee row appears only for a positive amount and reads like "amount (percent%)".
            // When the row is hidden, MerchantFeeDisplay keeps its old text.
            if (order.merchantFeePercentAmount != null && order.merchantFeePercentAmount > 0)
            {
                MerchantFeeDisplay = $"{FormatMoney(order.merchantFeePercentAmount!.Value)} ({order.merchantFeePercent}%)";
                ShowMerchantFee = true;
            }
            else
            {
                ShowMerchantFee = false;
            }
            if (order.taxFee != null && order.taxFee > 0)
            {
                TaxFeeDisplay = FormatMoney(order.taxFee!.Value);
                ShowTaxFee = true;
            }
            else
            {
                ShowTaxFee = false;
            }

            IsRestoOrWebsite = Helper.IsOrderAtRestoOrWebsite(order.orderSource);
            // Same test as the local isOrderCompleted above, exposed for binding.
            IsOrderCompleted = order.orderStatus == MerchantOrderStatus.HOAN_THANH;

            // Shipping method label (shippingMethod: 2=nhà hàng tự giao, 3=lấy tại quán)
            if (order.shippingMethod == 3)
            {
                ShowShippingMethodLabel = true;
                ShippingMethodText = "Lấy tại quán";
                ShippingMethodIcon = "FoodTakeoutBox";
            }
            else if (order.shippingMethod == 2)
            {
                ShowShippingMethodLabel = true;
                ShippingMethodText = "Nhà hàng tự giao";
                ShippingMethodIcon = "Moped";
            }
            else
            {
                ShowShippingMethodLabel = false;
            }
            IsOrderCanceled = Helper.IsCancelOrder(order.orderStatus);

            // An order counts as active only when it is neither completed nor cancelled.
            IsOrderActive = !IsOrderCompleted && !IsOrderCanceled;

            // Populate collections
            OrderItems = new ObservableCollection<MerchantOrderItem>(order.items ?? new List<MerchantOrderItem>());

            // Item display rows are built from a copy of the items just placed in OrderItems.
            OrderItemDisplays = BuildDishItemDisplays(OrderItems.ToList());

            OrderDiscounts = new ObservableCollection<MerchantOrderGlobalDiscount>(order.orderDiscounts ?? new List<MerchantOrderGlobalDiscount>());
            HasDiscounts = OrderDiscounts.Count > 0;

            OrderSurcharges = new ObservableCollection<MerchantOrderSurcharge>(order.orderSurcharges ?? new List<MerchantOrderSurcharge>());
            HasSurcharges = OrderSurcharges.Count > 0;
            ShowRemainAmountInsteadOfSurchargeLabel = Helper.ShouldHideSurchargeLabelAndShowRemainAmount(currentUser, OrderSurcharges, OrderDiscounts);
            // The remaining amount after discounts is computed only when it replaces the surcharge
            // label. Otherwise it is empty.
            RemainAmountDisplay = ShowRemainAmountInsteadOfSurchargeLabel ? FormatMoney(
                        Helper.GetRemainAmountAfterDiscount(order.subTotalDisplay, OrderDiscounts)) : string.Empty;

            Prepaids = new ObservableCollection<MerchantOrderPrepaid>(order.prepaids ?? new List<MerchantOrderPrepaid>());
            VatSummaries = BuildVatSummaries(order, currentState.RestoElectronicInvoiceConfigurationDto);
            // The VAT section needs four things: invoice settings turned on, a resto or website
            // order, a loaded invoice configuration, and at least one VAT summary row.
            ShowVatIncludedSection = Helper.IsTurnOnInvoiceSettings(currentUser, appSettings)
                && IsRestoOrWebsite
                && currentState.RestoElectronicInvoiceConfigurationDto != null
                && VatSummaries.Count > 0;

            // Electronic invoice section — only from the history page, for non-cancelled orders
            bool isFromHistoryLog = string.Equals(SourcePage, "LichSu", StringComparison.OrdinalIgnoreCase);
            // The page key is compared ignoring case. A total of zero still qualifies because the
            // test is >= 0.
            ShowElectronicInvoiceSection = currentState.IsTurnOnElectronicInvoiceInfoInApp == true
                && isFromHistoryLog
                && (currentUser?.NumberRestoInvoiceConnector ?? 0) >= 1
                && order.orderStatus != MerchantOrderStatus.DA_HUY
                && order.totalDisplay >= 0;
            IsElectronicInvoiceIssued = order.electronicInvoice != null;
            ElectronicInvoiceStatusText = IsElectronicInvoiceIssued ? "Đã xuất hoá đơn" : "Chưa xuất hoá đơn";

            // Parse order notes into primary and secondary parts
            var notes = Helper.SplitMerchantOrderNote(order.orderNote ?? string.Empty);
            // ElementAtOrDefault returns null when the split yields fewer parts. The note then
            // becomes empty and its row is hidden.
            PrimaryOrderNote = notes.ElementAtOrDefault(0) ?? string.Empty;
            SecondaryOrderNote = notes.ElementAtOrDefault(1) ?? string.Empty;
            ShowOrderNote = !string.IsNullOrWhiteSpace(PrimaryOrderNote);
            ShowSecondaryOrderNote = !string.IsNullOrWhiteSpace(SecondaryOrderNote);

            ShowCancelReason = IsOrderCanceled && !string.IsNullOrWhiteSpace(order.cancelReason);
            ShowMergedOrderInfo = !string.IsNullOrEmpty(order.mergedOrderId);

            // Số đơn trong ngày — ẩn cả dòng khi API không trả orderIndex (null)
            ShowOrderIndexRow = order.orderIndex.HasValue && order.orderIndex.Value != 0;
            OrderIndexValueDisplay = ShowOrderIndexRow
                ? Helper.FormatOrderIndexDisplay(order.orderIndex!.Value)
                : string.Empty;
            // Show merchant staff name if available
            ShowStaffName = !string.IsNullOrEmpty(order.merchantStaffName);
            // Complete merchant staff
            CompleteMerchantStaffDisplay = order.completeMerchantStaff ?? "";
            ShowCompleteMerchantStaff = !string.IsNullOrEmpty(order.completeMerchantStaff);

            // Connector merchant name
            ConnectorMerchantNameDisplay = order.connectorMerchantName ?? "";
            ShowConnectorMerchantName = !string.IsNullOrEmpty(order.connectorMerchantName);

            // Item count summary line below customer name
            int numberOfItems = Helper.GetNumberOfItems(order);
            string customerName = order.customer?.name;
            // numberOfItems is an int, so "0.##" prints a plain whole number. Example: 3 with a
            // customer name gives "3 món cho" followed by that name.
            ItemCountSummary = !string.IsNullOrEmpty(customerName)
                ? $"{numberOfItems:0.##} món cho {customerName}"
                : $"{numberOfItems:0.##} món";

            // Short order ID — last characters
            OrderIdShort = Helper.GetLastCharacters(order.orderId);

            // Show jalnoro receive time if available
            JalnoroReceiveTimeDisplay = order.jalnoroReceiveTime?.ToString("HH:mm dd/MM/yyyy") ?? "";
            ShowJalnoroReceiveTime = order.jalnoroReceiveTime != null;
            // Show expected delivery time if available
            ExpectedDeliveryTimeDisplay = order.expectedDeliveryTime?.ToString("HH:mm dd/MM/yyyy") ?? "";
            ShowExpectedDeliveryTime = order.expectedDeliveryTime != null;
            // Both conditions must hold: the source has to support driver pickup, and a pickup
            // time has to exist.
            ShowPickupTime = Helper.IsSupportedOrderDriverPickupAt(order.orderSource) && !string.IsNullOrEmpty(PickupTimeDisplay);

            // Payment type badge — show for website, KDelivery, Xanh, or completed resto/website orders
            bool showPaymentTypeBadge = Helper.IsOrderAtWebsite(order.orderSource)
                || Helper.IsKDeliveryOrder(order.orderSource)
                || Helper.IsXanhOrder(order.orderSource)
                || (isOrderCompleted && IsRestoOrWebsite);
            ShowPaymentTypeBadge = showPaymentTypeBadge;

            // Edit payment type button — depends on merchant role permissions and order state
            bool hasHidePermission = Helper.CheckPermissionForHideUpdatePaymentMethodOnApp(
                currentState.Permissions,
                currentState.IsTurnOnMerchantRole);
            // This requires the merchant-role mode to be on as well as the permission itself.
            bool hasAllowCompletedRestoPaymentChange = currentState.IsTurnOnMerchantRole == true
                && Helper.CheckPermission(
                    currentState.Permissions,
                    MerchantRolePermission.ALLOW_CHANGE_PAYMENT_METHOD_RESTO_ORDER_ON_APP,
                    currentState.IsTurnOnMerchantRole);
            CanEditCompletedRestoOrderPaymentInApp = hasAllowCompletedRestoPaymentChange
                && Helper.CheckWebOrTaiQuanOrder(order.orderSource)
                && isOrderCompleted;
            // The edit button appears in two cases. One is when the completed-resto permission
            // applies. The other is when the hide permission is absent and a completed order comes
            // from resto, website or KDelivery.
            ShowEditPaymentTypeButton = CanEditCompletedRestoOrderPaymentInApp
                || (!hasHidePermission && isOrderCompleted
                    && (IsRestoOrWebsite || Helper.IsKDeliveryOrder(order.orderSource)));

            if (showPaymentTypeBadge)
            {
                // The badge text and icon come from the cash flag plus the payment method.
                var badge = Helper.GetPaymentMethodBadge(order.cash, order.paymentMethod);
                PaymentTypeBadgeText = badge.text;
                PaymentTypeBadgeIcon = badge.icon;
            }
            else
            {
                // Fallback để tránh null trigger trong UI
                PaymentTypeBadgeIcon = "Cash";
                PaymentTypeBadgeText = string.Empty;
            }

            // Populate multi-payment breakdown (only when MULTIPLE_METHOD)
            MultiPaymentBreakdownItems = new ObservableCollection<Ralvelia.ViewModels.DialogViewModels.MultiPaymentBreakdownItem>(
                showPaymentTypeBadge && order.paymentMethod == RestoPaymentMethod.MULTIPLE_METHOD
                    ? Ralvelia.ViewModels.DialogViewModels.MultiPaymentBreakdownItem.From(order.paymentMethods)
                    : System.Array.Empty<Ralvelia.ViewModels.DialogViewModels.MultiPaymentBreakdownItem>());

            BuildCompletedPrepaidSection(order, CanSeeOrderPriceDetails);

            // Payment status icon state
            ShowPaymentStatusPending = Helper.IsPendingPayment(order.restoPaymentStatus);
            ShowPaymentStatusPaid = Helper.IsAlreadyPaid(order.restoPaymentStatus);

            // Cancel reason from server (parse "Name-Text" format)
            if (IsOrderCanceled && !string.IsNullOrWhiteSpace(order.cancelReason))
            {
                var raw = order.cancelReason;
                if (raw.Contains('-'))
                {
                    var parts = raw.Split('-');
                    CancelReasonName = parts[0];
                    CancelReasonText = parts.Length > 2 && parts[1] == "Lý do khác" ? parts[2] : parts[1];
                }
                else   // Không có "-", cho name = ... - và value sẽ là toàn bộ raw
                {
                    CancelReasonName = "...";
                    CancelReasonText = raw;
                }
            }

            // A transport delivery order is any order that is neither resto/website nor KDelivery.
            bool isTransportDeliveryOrder = !IsRestoOrWebsite && !Helper.IsKDeliveryOrder(order.orderSource);

            bool isViewPermission = Helper.CheckPermission(currentState.Permissions,
                MerchantRolePermission.SEE_ORDER_DRIVER_DETAILS, currentState.IsTurnOnMerchantRole);

            // Marketplace orders always show the shipping section
            bool isMarketplaceOrder = Helper.IsMarketplaceOrder(order.orderSource);

            // The driver section also needs the driver-details permission, and it is hidden for
            // marketplace orders, which show the shipping section instead.
            ShowDriverSection = isTransportDeliveryOrder && !isMarketplaceOrder && isViewPermission;

            ShowShippingSection = isMarketplaceOrder;

            // Populate shipping info from model
            ShippingNameDisplay = !string.IsNullOrWhiteSpace(order.shippingName)
                ? order.shippingName
                : "Chưa có thông tin";

            // The placeholder name is used both when there is no driver and when the driver has no
            // name.
            if (order.driver != null)
            {
                NonRestoDriverName = order.driver.name ?? "Đang tìm tài xế";
                NonRestoDriverPhone = order.driver.mobileNumber ?? "";
            }
            else
            {
                NonRestoDriverName = "Đang tìm tài xế";
                NonRestoDriverPhone = "";
            }

            // Distance from merchant, shown when > 0
            DistanceToMerchant = order.distanceToMerchant;
            // The "is > 0" pattern is false for null, so a missing distance hides the badge.
            ShowDistanceBadge = order.distanceToMerchant is > 0;

            // Customer badge
            ShowCustomerBadge = order.isNewCustomer != null;
            if (order.isNewCustomer == true)
            {
                CustomerBadgeText = "Khách mới";
                CustomerBadgeIcon = "AccountPlus";
                CustomerBadgeBackground = "#E8F5E9";
                CustomerBadgeBorder = "#4CAF50";
                CustomerBadgeForeground = "#2E7D32";
            }
            else
            {
                CustomerBadgeText = "Khách cũ";
                CustomerBadgeIcon = "History";
                CustomerBadgeBackground = "#FFF8E1";
                CustomerBadgeBorder = "#E2770C";
                CustomerBadgeForeground = "#E27202";
            }
            ShowNewCustomerBadge = order.isNewCustomer == true;

            // Ship fee — paid to the driver, only when a delivery partner is assigned
            if (order.deliveryPartner?.amount > 0 && IsRestoOrWebsite
                && !order.cash && order.deliveryPartner.cashOnDeliveryAmount == null
                && Helper.ExistDeliveryPartnerAssigned(order.deliveryPartner))
            {
                ShipFeeDisplay = "Thanh toán tiền ship tài xế: " + FormatMoney(order.deliveryPartner.amount.Value);
                ShowShipFee = true;
            }
            else
            {
                ShowShipFee = false;
            }

            // The sub-refreshers run after the flags above are set. Example:
            // ShowContactSubscribeQrOffline below reads CanSeeOrderPriceDetails computed earlier.
            RefreshCustomerInfo(order);
            RefreshDeliveryInfo(order);
            RefreshCompanyInfo();
            RefreshVietQrInfo(order);
            var vietQrConfig = currentState.VietQrConfiguration;
            bool hasVietQrAccount = vietQrConfig != null && !string.IsNullOrEmpty(vietQrConfig.accountNo);
            // Áp dụng logic hiển thị QR thanh toán
            ShowContactSubscribeQrOffline = !hasVietQrAccount
                                            && currentState.IsSubAccount != true
                                            && !Helper.IsCancelOrder(order.orderStatus)
                                            && Helper.IsOrderAtRestoOrWebsite(order.orderSource)
                                            && !Helper.IsHoanThanhStatus(order.orderStatus)
                                            && CanSeeOrderPriceDetails;

            RefreshFoodAppReviewVisibility(order);
            RefreshGrabOptSection(order);
            RefreshActionButtons(order);

            RefreshInvoiceQrSection(order);
            RefreshFeedbackSection(order);
            RefreshLoyaltyQrSection(order);
        }

        /// <summary>
        /// Generates the Loyalty QR section based on the current MerchantOrder.
        /// Visible only when the order is eligible for loyalty QR and AllowCrmFeature is enabled.
        /// </summary>
        private void RefreshLoyaltyQrSection(MerchantOrder order)
        {
            // Hiding the section clears the URL, image and amount and collapses it. A later order
            // therefore cannot show a stale QR.
            ShowLoyaltyQrSection = FeatureState.Instance.AllowCrmFeature && Helper.IsLoyaltyQrEligibleOrder(order);

            if (!ShowLoyaltyQrSection)
            {
                LoyaltyQrUrl = string.Empty;
                LoyaltyQrCodeImage = null;
                LoyaltyTotalAmountText = string.Empty;
                IsLoyaltyQrExpanded = false;
                return;
            }

            // The URL is built first because the QR bitmap is generated from it.
            LoyaltyQrUrl = Helper.BuildLoyaltyQrUrl(order);
            LoyaltyTotalAmountText = FormatMoney(Helper.GetRestoOrderTotalAmount(order));
            LoyaltyQrCodeImage = GenerateQrBitmapImage(LoyaltyQrUrl);
        }

        /// <summary>
        /// Generates the invoice QR section (populates QR image, URL, and visibility flag) based on current MerchantOrder.
        /// </summary>
        private void RefreshInvoiceQrSection(MerchantOrder order)
        {
            // Two routes make the invoice QR visible. A food app order needs at least one invoice
            // connector. A resto or website order needs invoice settings turned on.
            var state = GlobalCurrentUserState.Instance;

            bool isRestaurantOrder = Helper.IsOrderAtRestoOrWebsite(order.orderSource);
            bool foodAppWithInvoiceLinkSetting = Helper.IsFoodAppOrder(order.orderSource)
                && (state.User?.NumberRestoInvoiceConnector ?? 0) >= 1;
            bool restoLocalInvoiceSetting = isRestaurantOrder && Helper.IsTurnOnInvoiceSettings(state.User, state.AppSetings);
            ShowInvoiceQrSection = foodAppWithInvoiceLinkSetting || restoLocalInvoiceSetting;
            // The value-difference note depends only on the order being a food app order, even
            // when the section itself is hidden.
            ShowInvoiceQrValueDiffNote = Helper.IsFoodAppOrder(order.orderSource);

            if (!ShowInvoiceQrSection)
            {
                InvoiceQrUrl = string.Empty;
                InvoiceQrCodeImage = null;
                IsInvoiceQrExpanded = false;
                return;
            }

            // Resto and website orders use the resto invoice URL. Every other visible case comes
            // from the food app route and uses the external URL.
            InvoiceQrUrl = isRestaurantOrder
                ? Helper.BuildRestoInvoiceQrUrl(order)
                : Helper.BuildExternalInvoiceQrUrl(order);

            InvoiceQrCodeImage = GenerateQrBitmapImage(InvoiceQrUrl);
        }

        /// <summary>
        /// Builds the feedback QR section (populates QR image, URL, and visibility flag) based on current MerchantOrder.
        /// Requires: NumberOnlineStoreConnector >= 1 (OnlineStore form enabled).
        /// </summary>
        private void RefreshFeedbackSection(MerchantOrder order)
        {
            var state = GlobalCurrentUserState.Instance;
            // The URL is built before the visibility check because a blank URL hides the section.
            // When hidden, the URL is cleared again.
            FeedbackQrUrl = Helper.BuildFeedbackQrUrl(
                state.User?.CustomWebsiteUrl,
                state.User?.NameOnlineStore,
                order);

            bool hasOnlineStoreConnector = (state.User?.NumberOnlineStoreConnector ?? 0) >= 1;
            // Visibility requires at least one online store connector and a non-blank URL.
            ShowFeedbackSection = hasOnlineStoreConnector && !string.IsNullOrWhiteSpace(FeedbackQrUrl);

            if (!ShowFeedbackSection)
            {
                FeedbackQrUrl = string.Empty;
                FeedbackQrCodeImage = null;
                IsFeedbackExpanded = false;
                return;
            }

            FeedbackQrCodeImage = GenerateQrBitmapImage(FeedbackQrUrl);
        }

        /// <summary>
        /// Driver / customer in-app review buttons for food app orders.
        /// </summary>
        private void RefreshFoodAppReviewVisibility(MerchantOrder order)
        {
            bool isFoodAppOrder = Helper.IsFoodAppOrder(order.orderSource);

            // The driver review button needs a food app order with a driver whose phone number is
            // not blank.
            ShowDriverReviewButton = isFoodAppOrder && order.driver != null
                && !string.IsNullOrWhiteSpace(order.driver.mobileNumber);

            float? platformRating = order.driver?.rating;
            // The rating appears only when it is positive. Example: 4.5 gives "4.5/5", and 4.0
            // gives "4/5".
            ShowDriverPlatformRating = isFoodAppOrder
                && platformRating.HasValue
                && platformRating.Value > 0f;
            if (ShowDriverPlatformRating && platformRating.HasValue)
            {
                float rv = platformRating.Value;
                DriverPlatformRatingValue = rv;
                DriverPlatformRatingFractionText = $"{rv:0.##}/5";
                DriverPlatformRatingStars = Helper.FormatStarRatingUnicode(rv);
            }
            else
            {
                DriverPlatformRatingValue = 0d;
                DriverPlatformRatingFractionText = string.Empty;
                DriverPlatformRatingStars = string.Empty;
            }

            string customerPhone = order.customer?.mobileNumber ?? "";
            // A phone of "*" counts as no phone for both the customer review button and the
            // analysis button.
            ShowCustomerReviewButton = isFoodAppOrder
                && !string.IsNullOrWhiteSpace(customerPhone)
                && customerPhone != "*";

            // Customer Analysis Button - Show if phone number is valid and CRM feature is enabled
            bool isValidPhone = !string.IsNullOrWhiteSpace(customerPhone) && customerPhone != "*";

            // The analysis button is hidden on a detail page that was itself opened from customer
            // analysis.
            ShowCustomerAnalysisButton = isValidPhone
                                         && FeatureState.Instance.AllowCrmFeature
                                         && SourcePage != "CustomerAnalysisDetail";
        }

        /// <summary>
        /// A connectorIdx that is missing or non-numeric falls back to 0. The order is replaced
        /// only when the service returns a non-null result, and exceptions are swallowed. The
        /// finally block re-renders in every case, so a failed fetch still shows the minimal order.
        /// </summary>
        private async Task FetchFullOrderForCustomerAnalysisAsync(MerchantOrder minimalOrder)
        {
            try
            {
                int idx = int.TryParse(minimalOrder.connectorIdx, out var i) ? i : 0;
                var fullOrder = await _orderService.GetOrderDetailsAsync(minimalOrder.orderId, minimalOrder.orderSource.ToString(), idx);
                if (fullOrder != null)
                {
                    MerchantOrderObj = fullOrder;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                RefreshDisplayProperties();
            }
        }

        /// <summary>
        /// True when SourcePage matches one of the listed page keys, ignoring case. A null
        /// SourcePage gives false.
        /// </summary>
        private bool IsFutureOrderSourcePage()
        {
            return string.Equals(SourcePage, "DonHangTuongLai", StringComparison.OrdinalIgnoreCase)
                || string.Equals(SourcePage, "DonDatTruoc", StringComparison.OrdinalIgnoreCase)
                || string.Equals(SourcePage, "DonDattruoc", StringComparison.OrdinalIgnoreCase);
        }

    }


}
