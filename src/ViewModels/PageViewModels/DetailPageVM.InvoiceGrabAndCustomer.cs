/*
 * Turns a MerchantOrder into the display state for the detail page: the electronic-invoice modal,
 * the customer, delivery, company and VietQR sections, dish rows and VAT summary rows. The Refresh
 * and Populate methods each take the order and overwrite their own group of bound properties,
 * reading permissions and configuration from GlobalCurrentUserState.Instance. The Grab OPT
 * controls share the field _grabOptDisplayTotalSeconds. RefreshGrabOptSection seeds it from the
 * order, the increase and decrease commands step it through ApplyGrabOptDisplayTotal, and the
 * confirm command submits the result. Commands that change the order, such as cancelling the
 * delivery partner, replace MerchantOrderObj and then call RefreshDisplayProperties so every
 * section is rebuilt.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using System.ComponentModel;
using System.Net.Http;
using System.Windows;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Navigation;
using Ralvelia.Navigation.ParameterModels;
using Ralvelia.Services;
using Ralvelia.Views.Pages;
using Ralvelia.State;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DetailPageVM
{
    private void PopulateInvoiceInfoModal(MerchantOrder order)
    {
        var inv = order.electronicInvoice;
        // The modal counts as having data when either an invoice object exists or
        // IsElectronicInvoiceIssued is already set, so the flag can be true while every field
        // below falls back to a placeholder.
        HasInvoiceData = inv != null || IsElectronicInvoiceIssued;

        if (inv != null)
        {
            IsInvoiceAutoSigned = IsSignedInvoice(inv.autoSign);
            InvoiceAutoSignText = IsInvoiceAutoSigned ? "Đã ký tự động" : "Chưa ký tự động";
            InvoiceInvoiceName = !string.IsNullOrEmpty(inv.invoiceName) ? inv.invoiceName : "-";
            InvoiceProviderDisplay = !string.IsNullOrEmpty(inv.electronicInvoiceProvider)
                ? GetProviderLabel(inv.electronicInvoiceProvider)
                : "-";
            InvoiceCodeDisplay = !string.IsNullOrEmpty(inv.invoiceCode) ? inv.invoiceCode : "-";
            InvoiceInvSign = !string.IsNullOrEmpty(inv.invSign) ? inv.invSign : "-";
            // The string invDate wins over invoiceDate. If invDate is empty and invoiceDate is
            // still default(DateTime), the display is "-".
            InvoiceDateDisplay = !string.IsNullOrEmpty(inv.invDate)
                ? FormatInvoiceDate(inv.invDate)
                : inv.invoiceDate != default ? inv.invoiceDate.ToString("dd-MM-yyyy") : "-";
            // The total is the same in both branches: totalDisplay plus the merchant fee and tax,
            // with a missing fee or tax counted as zero. For example, 100000 + 5000 + null gives
            // 105000, printed with N0 grouping for the current culture and no decimals.
            var totalAmount = order.totalDisplay + (order.merchantFeePercentAmount ?? 0) + (order.taxFee ?? 0);
            InvoiceTotalAmountDisplay = $"{totalAmount:N0} đ";
            InvoiceOid = !string.IsNullOrEmpty(inv.oid) ? inv.oid : "-";
            InvoiceRefDisplay = !string.IsNullOrEmpty(inv.invoiceRef) ? inv.invoiceRef : "-";
            InvoicePrivateCode = inv.privateCode ?? "";
            ShowInvoicePrivateCode = !string.IsNullOrEmpty(inv.privateCode);
            InvoiceReturnDateDisplay = inv.returnDate != default
                ? inv.returnDate.ToString("HH:mm dd-MM-yyyy")
                : "-";
            InvoiceViewerUrl = inv.viewerUrl ?? "";
            // The viewer button needs both a positive autoSign check and a non-empty viewer URL,
            // so an unsigned invoice with a URL still hides it.
            ShowViewInvoiceButton = IsInvoiceAutoSigned && !string.IsNullOrEmpty(InvoiceViewerUrl);
        }
        else
        {
            IsInvoiceAutoSigned = false;
            InvoiceAutoSignText = "Chưa xuất hoá đơn";
            InvoiceInvoiceName = "-";
            InvoiceProviderDisplay = "-";
            InvoiceCodeDisplay = "-";
            InvoiceInvSign = "-";
            InvoiceDateDisplay = "-";
            var totalAmount = order.totalDisplay + (order.merchantFeePercentAmount ?? 0) + (order.taxFee ?? 0);
            InvoiceTotalAmountDisplay = $"{totalAmount:N0} đ";
            InvoiceOid = "-";
            InvoiceRefDisplay = "-";
            InvoicePrivateCode = "";
            ShowInvoicePrivateCode = false;
            InvoiceReturnDateDisplay = "-";
            InvoiceViewerUrl = "";
            ShowViewInvoiceButton = false;
        }

        InvoiceCustomerName = !string.IsNullOrEmpty(order.customer?.invoiceName) ? order.customer!.invoiceName : "-";
        InvoiceCustomerAddress = !string.IsNullOrEmpty(order.customer?.invoiceAddress) ? order.customer!.invoiceAddress : "-";
        InvoiceCustomerEmail = !string.IsNullOrEmpty(order.customer?.invoiceEmail) ? order.customer!.invoiceEmail : "-";
        // Invoice values take precedence over customer values through ??, which only falls back on
        // null. An empty companyName on the invoice is kept and then shown as "-", rather than
        // being replaced by the customer's companyName.
        var companyName = inv?.companyName ?? order.customer?.companyName;
        var taxNumber = inv?.taxNumber ?? order.customer?.taxNumber;
        InvoiceCompanyName = !string.IsNullOrEmpty(companyName) ? companyName! : "-";
        InvoiceTaxNumber = !string.IsNullOrEmpty(taxNumber) ? taxNumber! : "-";
    }

    /// <summary>
    /// DateTime.TryParse uses the current culture. A string it cannot parse is returned unchanged
    /// instead of being replaced by a placeholder.
    /// </summary>
    private static string FormatInvoiceDate(string dateStr)
    {
        if (DateTime.TryParse(dateStr, out var dt))
            return dt.ToString("dd-MM-yyyy");
        return dateStr;
    }

    [RelayCommand]
    private void NavigateCustomerAnalysis()
    {
        if (_navigationService == null || MerchantOrderObj == null) return;
        var phone = MerchantOrderObj.customer?.mobileNumber;
        // A blank phone or the literal "*" stops navigation, since neither can identify a customer
        // for the analysis page.
        if (string.IsNullOrWhiteSpace(phone) || phone == "*") return;

        var parameter = new CustomerAnalysisNavigationParameter
        {
            PhoneCustomer = phone
        };

        _navigationService.NavigateTo<CustomerAnalysisPage, CustomerAnalysisNavigationParameter>(parameter);
    }

    private void RefreshGrabOptSection(MerchantOrder order)
    {
        // The section is shown only for Grab-sourced orders that are still active. When it is
        // hidden, the counter and button flags keep their previous values because of the early
        // return.
        var showOpt = Helper.IsGrabOrder(order.orderSource) && IsOrderActive;
        ShowGrabEstimateOptSection = showOpt;
        if (!showOpt)
        {
            return;
        }

        // If the order has no submitted value, the display starts from GrabOptInitTotalSeconds.
        var totalSec = order.mexOPT?.submittedOPTFromMex ?? GrabOptInitTotalSeconds;
        _grabOptDisplayTotalSeconds = totalSec;
        GrabOptTimeDisplay = FormatGrabOptTime(_grabOptDisplayTotalSeconds);

        var mex = order.mexOPT;
        // Adjusting requires a mexOPT object, sourceOPT other than 1 and a positive
        // remainEditableOPTInSec. A null remaining time counts as 0, which disables all three
        // controls.
        var canAdjust = mex != null
                        && mex.sourceOPT != 1
                        && (mex.remainEditableOPTInSec ?? 0) > 0;
        GrabOptDecreaseEnabled = canAdjust && _grabOptDisplayTotalSeconds > 0;
        GrabOptIncreaseEnabled = canAdjust;
        ShowGrabOptConfirmButton = canAdjust;
    }

    /// <summary>
    /// Splits seconds into whole minutes and a two-digit seconds part. For example, 125 gives m = 2
    /// and s = 5, shown as "2:05".
    /// </summary>
    private static string FormatGrabOptTime(int totalSeconds)
    {
        var m = totalSeconds / 60;
        var s = totalSeconds % 60;
        return $"{m}:{s:D2}";
    }

    /// <summary>
    /// Clamps the total at zero and recomputes the same canAdjust rule as RefreshGrabOptSection
    /// against the current MerchantOrderObj. For example, 30 seconds minus a step of 60 gives -30,
    /// stored as 0, and decrease is then disabled.
    /// </summary>
    private void ApplyGrabOptDisplayTotal(int totalSeconds)
    {
        _grabOptDisplayTotalSeconds = Math.Max(0, totalSeconds);
        GrabOptTimeDisplay = FormatGrabOptTime(_grabOptDisplayTotalSeconds);
        var mex = MerchantOrderObj?.mexOPT;
        var canAdjust = mex != null
                        && mex.sourceOPT != 1
                        && (mex.remainEditableOPTInSec ?? 0) > 0;
        GrabOptDecreaseEnabled = canAdjust && _grabOptDisplayTotalSeconds > 0;
        GrabOptIncreaseEnabled = canAdjust;
    }

    [RelayCommand]
    private void GrabOptDecrease()
    {
        if (MerchantOrderObj?.mexOPT == null || !GrabOptDecreaseEnabled)
        {
            return;
        }

        // The step is the order's maximumSubtractionOPT, or GrabOptDefaultMaxDecrementSeconds when
        // that is null.
        var step = MerchantOrderObj.mexOPT.maximumSubtractionOPT ?? GrabOptDefaultMaxDecrementSeconds;
        ApplyGrabOptDisplayTotal(_grabOptDisplayTotalSeconds - step);
    }

    [RelayCommand]
    private void GrabOptIncrease()
    {
        if (MerchantOrderObj?.mexOPT == null || !GrabOptIncreaseEnabled)
        {
            return;
        }

        var unitStep = MerchantOrderObj.mexOPT.maximumAdditionOPT ?? GrabOptDefaultMaxIncrementSeconds;
        // Each press adds a single maximumAdditionOPT, as a decrease removes a single
        // maximumSubtractionOPT; for example, with a unit step of 60 an increase moves 5:00 to
        // 6:00, and a decrease with a step of 60 moves it to 4:00.
        ApplyGrabOptDisplayTotal(_grabOptDisplayTotalSeconds + unitStep);
    }

    [RelayCommand]
    private async Task ConfirmGrabAdjustOptAsync()
    {
        try
        {
            // GrabOptIncreaseEnabled equals the canAdjust result, so this guard lets the confirm
            // run only while the order's OPT is still editable.
            if (MerchantOrderObj?.mexOPT == null || !GrabOptIncreaseEnabled)
            {
                return;
            }

            // The adjusted total is sent through the Grab OPT adjust API (orderId + connectorIdx).
            await SubmitGrabAdjustOptAsync();
        }
        catch (Exception ex)
        {
            // Any exception from the submit is reported in a snackbar together with its message
            // and is not rethrown.
            ShowSnackbarMessage("Lỗi chỉnh sửa thời gian chỉnh sửa xong với Grab: " + ex.Message);
        }
    }

    /// <summary>
    /// A row gets a separator only when another row follows and that next item is not a topping,
    /// which keeps each dish grouped with its toppings. For the items [A, ++x, B], A gets no
    /// separator, ++x gets one and B, as the last row, gets none.
    /// </summary>
    private static ObservableCollection<DishItemDisplayRow> BuildDishItemDisplays(List<MerchantOrderItem> items)
    {
        var collection = new ObservableCollection<DishItemDisplayRow>();
        for (var i = 0; i < items.Count; i++)
        {
            var item = items[i];
            var hasNextItem = i < items.Count - 1;
            var nextIsTopping = hasNextItem && IsTopping(items[i + 1]);
            var showSeparator = !hasNextItem || !nextIsTopping;

            var row = MapDishItemDisplay(item);
            row.ShowSeparator = hasNextItem && showSeparator;
            collection.Add(row);
        }

        return collection;
    }

    private static bool IsTopping(MerchantOrderItem item)
    {
        // An item counts as a topping when it is flagged isModifier or its name begins with "++".
        return item.isModifier || (!string.IsNullOrWhiteSpace(item.name) && item.name.StartsWith("++"));
    }

    private static DishItemDisplayRow MapDishItemDisplay(MerchantOrderItem item)
    {
        // An item discount counts only when itemDiscountPrice is above zero and a non-blank
        // discountName exists. The badge text and HasItemDiscount both depend on this single
        // check.
        var hasValidDiscount = item.discountInfo is { itemDiscountPrice: > 0 } &&
                              !string.IsNullOrWhiteSpace(item.discountInfo.discountName);
        // The edit badges are limited to main items, judged by the name from Helper.GetItemName.
        // Rows whose name starts with "++" never show deleted, edited or added markers.
        var isMainItem = !Helper.GetItemName(item).StartsWith("++");
        var isEditedDeleted = isMainItem && item.editedState == DishEditState.ITEM_DELETED;
        var isEditedEdited = isMainItem && item.editedState == DishEditState.ITEM_EDITED;
        var isEditedAdded = isMainItem && item.editedState == DishEditState.ITEM_ADDED;
        return new DishItemDisplayRow
        {
            Name = item?.name,
            IsTopping = IsTopping(item),
            Quantity = item.quantity,
            OldQuantity = item.oldQuantity,
            IsEditedWithOldQuantity = item.editedState != null && item.oldQuantity != null,
            HasQuantity = item.quantity.HasValue,
            DisplayName = Helper.ReduceDishName(item.name),
            OriginalOrderPrefix = string.IsNullOrWhiteSpace(item.originalOrderId)
                ? string.Empty
                : $"[{item.originalOrderId}] ",
            IsReadyForUse = item.readyForUse == true,
            ShowSalesProgramBadge = item.salesProgramId != null,
            HasComboItems = Helper.HasFixedComboItems(item),
            ComboItemNamesDisplay = new ObservableCollection<string>(Helper.GetComboItemNames(item)),
            HasItemDiscount = hasValidDiscount,
            ItemDiscountNameDisplay = hasValidDiscount
                ? Helper.GetItemDiscountName(item.discountInfo?.discountName ?? "")
                : string.Empty,
            ShowComment = !string.IsNullOrWhiteSpace(item.comment),
            CommentDisplay = string.IsNullOrWhiteSpace(item.comment) ? string.Empty : $"Ghi chú: {item.comment}",
            HasPriceDiscount = (item.fare?.original_price ?? 0) != (item.fare?.discount_price ?? 0),
            OriginalPrice = item.fare?.original_price ?? 0,
            DiscountPrice = item.fare?.discount_price ?? 0,
            ItemDiscountPrice = item.discountInfo?.itemDiscountPrice ?? 0,
            ShowEditedDeleted = isEditedDeleted,
            ShowEditedEdited = isEditedEdited,
            ShowEditedAdded = isEditedAdded,
        };
    }

    /// <summary>
    /// Keeps only VAT rates whose amount is non-zero and orders them by rate ascending. Each amount
    /// is rounded to a whole number with Math.Round's default midpoint-to-even rule before
    /// FormatMoney.
    /// </summary>
    private static ObservableCollection<VatSummaryRow> BuildVatSummaries(MerchantOrder merchantOrder, 
        RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDto)
    {
        return new ObservableCollection<VatSummaryRow>(Helper.CalculateVATMerchantOrder(merchantOrder, restoElectronicInvoiceConfigurationDto)
            .Where(x => x.Value != 0)
            .OrderBy(x => x.Key)
            .Select(x => new VatSummaryRow
            {
                VatRate = x.Key,
                AmountDisplay = FormatMoney(Math.Round(x.Value))
            }));
    }

    private void RefreshCustomerInfo(MerchantOrder order)
    {
        var user = GlobalCurrentUserState.Instance;
        var seeCustomerDetailPermission = Helper.CheckPermission(
            user.Permissions,
            MerchantRolePermission.SEE_ORDER_CUSTOMER_DETAILS,
            user.IsTurnOnMerchantRole);
        CustomerName = order.customer?.name ?? "";
        CustomerPhone = order.customer?.mobileNumber ?? "";
        CustomerAddress = order.customer?.address ?? "";
        CustomerEmail = order.customer?.email ?? "";
        // When all four contact fields are blank on a RESTO order, the customer block is hidden
        // even for users who hold the customer-details permission.
        var invoiceDataOnlyFromRestoOrder =
            string.IsNullOrWhiteSpace(CustomerName)
            && string.IsNullOrWhiteSpace(CustomerPhone)
            && string.IsNullOrWhiteSpace(CustomerAddress)
            && string.IsNullOrWhiteSpace(CustomerEmail)
            && order.orderSource == MerchantOrderSource.RESTO;
        ShowCustomerName = !string.IsNullOrWhiteSpace(CustomerName);
        ShowCustomerInfo = seeCustomerDetailPermission && !invoiceDataOnlyFromRestoOrder;

        // The reveal button appears only for SPF orders whose phone is the literal "*", only when
        // IsFoSpfCliPart is not true (a null value counts as false), and only while the order is
        // neither completed nor canceled.
        ShowRevealSpfPhoneButton = Helper.IsSpfOrder(order.orderSource)
                                    && !GlobalCurrentUserState.Instance.IsFoSpfCliPart.GetValueOrDefault()
                                    && CustomerPhone == "*"
                                    && !IsOrderCompleted
                                    && !IsOrderCanceled;
        ShowCustomerPhoneChip = !string.IsNullOrWhiteSpace(CustomerPhone) && CustomerPhone != "*";
        ShowCustomerEmailBySource =
            !string.IsNullOrWhiteSpace(CustomerEmail) && 
            Helper.IsOrderAtRestoOrWebsite(order.orderSource);

        // Only restaurant, website, SPF, marketplace, KDelivery and Befood sources may show the
        // address, and only when it is non-blank.
        var showCustomerAddressByMap =
            Helper.IsOrderAtRestoOrWebsite(order.orderSource)
            || Helper.IsSpfOrder(order.orderSource) ||
            Helper.IsMarketplaceOrder(order.orderSource) ||
            Helper.IsKDeliveryOrder(order.orderSource) ||
            Helper.IsBefoodOrder(order.orderSource);
        ShowCustomerAddressBySource =
            showCustomerAddressByMap
            && !string.IsNullOrWhiteSpace(CustomerAddress);

        // A missing rating becomes 0, which hides the rating. The stars are still built from that
        // value.
        CustomerRatingValue = order.customer?.rating ?? 0;
        ShowCustomerRating = CustomerRatingValue > 0;
        CustomerRatingStars = BuildRatingStars(CustomerRatingValue);
    }

    private void RefreshDeliveryInfo(MerchantOrder order)
    {
        var user = GlobalCurrentUserState.Instance;
        var seeDriverPermission = Helper.CheckPermission(
            user.Permissions,
            MerchantRolePermission.SEE_ORDER_DRIVER_DETAILS,
            user.IsTurnOnMerchantRole);

        var delivery = order.deliveryPartner;
        // A delivery counts only with a non-empty deliveryID. With an ID but no driver name, the
        // searching state is shown instead of driver details, and both states also require the
        // driver-details permission.
        var hasDelivery = delivery != null && !string.IsNullOrEmpty(delivery.deliveryID);
        var hasDriverAssigned = hasDelivery && !string.IsNullOrEmpty(delivery!.driverName);
        ShowDeliveryInfo = hasDelivery && hasDriverAssigned && seeDriverPermission;
        ShowDeliverySearching = hasDelivery && !hasDriverAssigned && seeDriverPermission;
        ShowDriverInfo = ShowDeliveryInfo;

        if (hasDelivery)
        {
            DeliveryId = delivery!.deliveryID ?? "";
            DeliveryStatus = delivery.status ?? "";
            DeliveryTrackingUrl = delivery.trackingURL ?? "";
            DriverName = delivery.driverName ?? "";
            DriverPhone = delivery.driverPhone ?? "";
            DriverVehicleLicensePlate = delivery.driverVehicleLicensePlate ?? "";
            DriverPickupTimeDisplay = delivery.timelinePickup?.ToString("HH:mm") ?? "";
            ShowDriverPickupTime = !string.IsNullOrWhiteSpace(DriverPickupTimeDisplay);
            // Cash on delivery is the partner's amount minus the order's prepaid amount, with a
            // null prepaid amount treated as 0. For example, 200000 - 50000 gives 150000. With no
            // COD amount, the text is empty rather than a zero amount.
            var codAmount = delivery.cashOnDeliveryAmount != null
                ? delivery.cashOnDeliveryAmount.Value - (order.prepaidAmount ?? 0)
                : 0;
            DeliveryCodAmount = delivery.cashOnDeliveryAmount != null ? FormatMoney(codAmount) : "";
            DeliveryShipFee = delivery.amount != null ? FormatMoney(delivery.amount.Value) : "";
            ShowActualShipFee = !string.IsNullOrWhiteSpace(DeliveryShipFee);
            GrabSupportLink = delivery.linkGrabSupport ?? "";
            ShowGrabSupportLink = hasDelivery && seeDriverPermission && !string.IsNullOrWhiteSpace(GrabSupportLink);
            ShowCancelDeliveryPartnerButton =
                hasDelivery && seeDriverPermission && (delivery.allowToCancel ?? false);
            return;
        }

        // With no delivery, only the support link, cancel button, plate, pickup time and ship-fee
        // flag are reset here.
        GrabSupportLink = string.Empty;
        ShowGrabSupportLink = false;
        ShowCancelDeliveryPartnerButton = false;
        DriverVehicleLicensePlate = string.Empty;
        DriverPickupTimeDisplay = string.Empty;
        ShowDriverPickupTime = false;
        ShowActualShipFee = false;
    }

    [RelayCommand]
    private void OpenWebLink(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
        {
            return;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = url,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception)
        {
            // ignore
        }
    }

    [RelayCommand]
    private void OpenGrabSupportLink()
    {
        if (string.IsNullOrWhiteSpace(GrabSupportLink))
        {
            return;
        }

        try
        {
            var psi = new System.Diagnostics.ProcessStartInfo
            {
                FileName = GrabSupportLink,
                UseShellExecute = true
            };
            System.Diagnostics.Process.Start(psi);
        }
        catch (Exception)
        {
            // ignore
        }
    }

    [RelayCommand]
    private async Task CancelDeliveryPartnerAsync()
    {
        // IsCancelingDeliveryPartner blocks a second cancel while one is in flight. The finally
        // block clears it whatever the outcome.
        if (MerchantOrderObj == null || IsCancelingDeliveryPartner)
        {
            return;
        }

        IsCancelingDeliveryPartner = true;
        try
        {
            var result = await _orderService.CancelDeliveryPartnerAsync(MerchantOrderObj);
            if (result != null)
            {
                // The returned order replaces MerchantOrderObj before RefreshDisplayProperties
                // runs, so every section reads the updated delivery state. Delivery polling is
                // then stopped.
                MerchantOrderObj = result;
                RefreshDisplayProperties();
                ShowSnackbarMessage("Đã hủy giao hàng");
                StopDeliveryPolling();
            }
            else
            {
                // A null result and an exception both show the same message.
                ShowSnackbarMessage("Không thể huỷ giao hàng vì đơn đã được xử lý");
            }
        }
        catch (Exception)
        {
            ShowSnackbarMessage("Không thể huỷ giao hàng vì đơn đã được xử lý");
        }
        finally
        {
            IsCancelingDeliveryPartner = false;
        }
    }

    private void RefreshCompanyInfo()
    {
        // Normalises line endings, trims each line and drops blank lines. For example, "Line1\r\n
        // Line2 \n\nLine3" becomes [Line1, Line2, Line3]. The first line becomes CompanyName and
        // the rest become the detail lines; with no text, the section is hidden.
        var companyLines = (GlobalCurrentUserState.Instance.User?.CompanyInfo ?? string.Empty)
            .Replace("\r", string.Empty)
            .Split('\n')
            .Select(line => line.Trim())
            .Where(line => line.Length > 0)
            .ToList();

        ShowCompanyInfo = companyLines.Count > 0;
        CompanyName = companyLines.FirstOrDefault() ?? string.Empty;
        CompanyInfoDetailLines = companyLines.Skip(1).ToList();
    }

    private void RefreshVietQrInfo(MerchantOrder order)
    {
        var vietQrConfig = GlobalCurrentUserState.Instance.VietQrConfiguration;
        var hasVietQrConfig = vietQrConfig != null && !string.IsNullOrEmpty(vietQrConfig?.accountNo);
        // The section requires a configured account number, a restaurant or website order and an
        // active order.
        ShowVietQrSection = hasVietQrConfig && IsRestoOrWebsite && IsOrderActive;
        VietQrCode = order.vietQRCode ?? "";
        // Values stored on the order take precedence over the current VietQR configuration, and an
        // empty string is the final fallback.
        VietQrAccountName = order.vietQRAccountName ?? vietQrConfig?.accountName ?? "";
        VietQrBankName = order.vietQRBankName ?? vietQrConfig?.bankName ?? "";
        VietQrAccountNo = order.vietQRAccountNo ?? vietQrConfig?.accountNo ?? "";
        HasVietQrCode = !string.IsNullOrEmpty(VietQrCode);
        // A QR bitmap is generated only when the order carries a code; otherwise the image is
        // null.
        VietQrCodeImage = HasVietQrCode ? GenerateQrBitmapImage(VietQrCode) : null;
    }

    /// <summary>
    /// Called through the CommunityToolkit property hook whenever the amount handed over by the
    /// customer changes, so the change is recalculated on each edit.
    /// </summary>
    partial void OnCustomerGivingAmountChanged(string value)
    {
        CalculateExchange();
    }

    partial void OnPaymentSegmentIndexChanged(int value)
    {
        // The three payment-type flags are derived from the segment index, so change notifications
        // are raised for them by hand.
        OnPropertyChanged(nameof(IsCashPayment));
        OnPropertyChanged(nameof(IsQrBankPayment));
        OnPropertyChanged(nameof(IsOtherPayment));

        // Any index other than 2 switches multi-payment off. Index 2 leaves MultiPayment.IsEnabled
        // unchanged.
        if (value != 2)
        {
            MultiPayment.IsEnabled = false;
        }

        RaiseMultiPaymentDependentProperties();
        RefreshPaymentModalManualCompleteButton();
    }
}
