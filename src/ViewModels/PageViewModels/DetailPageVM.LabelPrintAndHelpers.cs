/*
 * Partial view-model code for an order detail page. It covers label printing through a
 * printer-selection modal and QR receipt printing, and formats money, times and ratings for
 * display. It also polls delivery status on a 10-second timer and runs a one-second countdown for
 * a single time-charged combo item. Everything runs against the current MerchantOrderObj and the
 * printer and app settings in GlobalCurrentUserState.Instance. Both timers are DispatcherTimers,
 * so their ticks run on the UI thread. They are started and stopped only through the paired
 * Start/Stop methods here.
 */
using Ralvelia.ViewModels;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.Utils;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using MaterialDesignThemes.Wpf;
using QRCoder;
using CommunityToolkit.Mvvm.Messaging;
using IoPath = System.IO.Path;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DetailPageVM : ObservableObject
{
    /// <summary>
    /// Detaches every PropertyChanged handler that was attached to a modal option row and empties
    /// the list. The rows then no longer call back into this view-model after the modal closes, and
    /// handlers do not pile up when the modal is opened again.
    /// </summary>
    private void ClearSelectLabelPrinterOptionHandlers()
    {
        foreach (var (row, handler) in _selectLabelPrinterOptionHandlers)
        {
            row.PropertyChanged -= handler;
        }

        _selectLabelPrinterOptionHandlers.Clear();
    }

    /// <summary>
    /// Cancel path of the printer-selection modal. It also discards the label number that was
    /// waiting for a printer choice.
    /// </summary>
    [RelayCommand]
    private void CloseSelectLabelPrinterModal()
    {
        ClearSelectLabelPrinterOptionHandlers();
        IsSelectLabelPrinterModalVisible = false;
        _pendingLabelNumberToPrint = null;
    }

    /// <summary>
    /// Prints labels to the printers chosen in the modal, all at once. At least one option must be
    /// checked even when SelectAllLabelPrinters is on. In that case the checks are ignored and the
    /// main printer plus every additional printer with an IP are targeted.
    /// </summary>
    [RelayCommand]
    private async Task ConfirmSelectLabelPrinterPrintAsync()
    {
        if (MerchantOrderObj == null || !IsSelectLabelPrinterConfirmEnabled || IsPrintingLabel ||
            _labelPrinterService == null)
            return;

        var state = GlobalCurrentUserState.Instance;
        var selectedOptions =
            SelectLabelPrinterModalOptions.Where(r => r.IsChecked).ToList();
        if (selectedOptions.Count == 0)
            return;

        bool hasMainLabelSelected;
        List<AdditionPrinterLabelSetting> targeted;
        if (SelectAllLabelPrinters)
        {
            // In select-all mode the main printer counts as selected whenever it has an IP,
            // whatever its checkbox says.
            hasMainLabelSelected = !string.IsNullOrEmpty(state.PrinterLabelSetting?.ip);
            targeted = state.AdditionPrinterLabelSettings?
                           .Where(s => s != null && !string.IsNullOrEmpty(s.ip))
                           .ToList() ??
                       [];
        }
        else
        {
            hasMainLabelSelected = selectedOptions.Any(r => r.Kind == DetailPrintEditedOptionKind.Label);
            targeted = [];
            var adds = state.AdditionPrinterLabelSettings;
            foreach (var r in selectedOptions.Where(r => r.Kind == DetailPrintEditedOptionKind.AdditionLabel))
            {
                // An option whose index is outside the current additional-settings list, for
                // example 3 when only 2 settings exist, is skipped rather than throwing.
                if (adds == null || r.AdditionSettingsIndex < 0 || r.AdditionSettingsIndex >= adds.Count)
                    continue;
                var s = adds[r.AdditionSettingsIndex];
                if (s != null && !string.IsNullOrEmpty(s.ip))
                    targeted.Add(s);
            }
        }

        // The pending label number is copied before it is cleared, because the print calls below
        // still need it. A null value is passed through as is.
        var savedLabelNo = _pendingLabelNumberToPrint;
        ClearSelectLabelPrinterOptionHandlers();
        IsSelectLabelPrinterModalVisible = false;
        _pendingLabelNumberToPrint = null;

        IsPrintingLabel = true;
        try
        {
            var tasks = new List<Task<MerchantOrder?>>();
            if (hasMainLabelSelected && state.PrinterLabelSetting != null &&
                !string.IsNullOrEmpty(state.PrinterLabelSetting.ip))
                tasks.Add(_labelPrinterService.PrintLabel(
                    state.PrinterLabelSetting, MerchantOrderObj!,
                    state.AppSetings, state.User, savedLabelNo,
                    state.RestoDishConfigurations?.ToList()));

            foreach (var additionSetting in targeted)
                tasks.Add(_labelPrinterService.PrintLabel(
                    additionSetting.AsPrinterLabelSetting(), MerchantOrderObj!,
                    state.AppSetings, state.User, savedLabelNo,
                    state.RestoDishConfigurations?.ToList()));

            if (tasks.Count == 0)
                return;

            // The printers run in parallel. The order is marked as label-printed once if at least
            // one printer returns a non-null order. If any call throws, WhenAll rethrows, and the
            // catch shows the error snackbar without marking the order.
            var anySuccess = (await Task.WhenAll(tasks)).Any(r => r != null);
            if (anySuccess)
            {
                await _labelPrinterService.MarkOrderLabelPrintedAsync(MerchantOrderObj!, true);
                RefreshDisplayProperties();
            }
        }
        catch (Exception ex)
        {
            ShowSnackbarMessage("Lỗi khi in tem");
        }
        finally
        {
            IsPrintingLabel = false;
        }
    }

    /// <summary>
    /// Validates the typed label number before printing that one label. Empty text, non-numeric
    /// text such as "abc", and values of 0 or below set LabelNumberToPrintValid to false and print
    /// nothing.
    /// </summary>
    [RelayCommand]
    private async Task PrintSingleLabelAsync()
    {
        if (_labelPrinterService == null || MerchantOrderObj == null || IsPrintingLabel)
            return;

        if (string.IsNullOrWhiteSpace(LabelNumberToPrint) ||
            !int.TryParse(LabelNumberToPrint, out int labelNo) ||
            labelNo <= 0)
        {
            LabelNumberToPrintValid = false;
            return;
        }

        LabelNumberToPrintValid = true;
        await TriggerLabelPrintAsync(labelNo);
    }

    /// <summary>
    /// Prints all labels by passing null as the label number.
    /// </summary>
    [RelayCommand]
    private async Task PrintLabelAllAsync()
    {
        if (_labelPrinterService == null || MerchantOrderObj == null || IsPrintingLabel)
            return;

        await TriggerLabelPrintAsync(null);
    }

    /// <summary>
    /// Prints a payment QR receipt on the main receipt printer. The printer must have an IP
    /// configured.
    /// </summary>
    [RelayCommand]
    private async Task PrintQRCodeReceiptAsync()
    {
        if (_printerService == null || MerchantOrderObj == null || IsPrintingQRCode)
            return;

        var state = GlobalCurrentUserState.Instance;
        var printerSetting = state.PrinterSetting;
        if (printerSetting == null || string.IsNullOrEmpty(printerSetting.ip))
        {
            ShowSnackbarMessage("Vui lòng cài đặt máy in trước");
            return;
        }

        var qrCode = string.Empty;
        var isDynamicQr = false;
        // The order's dynamic payment QR takes priority over the VietQR code. isDynamicQr is true
        // only when the dynamic code is used.
        if (HasDynamicQrCode && !string.IsNullOrWhiteSpace(MerchantOrderObj.restoPaymentQrCode))
        {
            qrCode = MerchantOrderObj.restoPaymentQrCode!;
            isDynamicQr = true;
        }
        else if (HasPaymentVietQrCode && !string.IsNullOrWhiteSpace(PaymentVietQrCode))
        {
            qrCode = PaymentVietQrCode!;
        }

        if (string.IsNullOrEmpty(qrCode))
        {
            ShowSnackbarMessage("Chưa có mã QR để in");
            return;
        }

        IsPrintingQRCode = true;
        try
        {
            var qrInfo = new QRReceiptInfo
            {
                displayOrderId = MerchantOrderObj.displayOrderId,
                qrCode = qrCode,
                isDynamicQr = isDynamicQr,
                totalAmount = FormatMoney(MerchantOrderObj.totalDisplay)
            };

            await _printerService.PrintQRCode(printerSetting, qrInfo, state.AppSetings, state.User);
        }
        catch (Exception ex)
        {
            ShowSnackbarMessage("Lỗi khi in QR");
        }
        finally
        {
            IsPrintingQRCode = false;
        }
    }

    /// <summary>
    /// Navigates back 800 ms after an action. The back call is marshalled to the UI dispatcher
    /// because ContinueWith runs on a thread-pool thread.
    /// </summary>
    private void NavigateBackAfterAction()
    {
        Task.Delay(800).ContinueWith(_ =>
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // The comparisons ignore case, so "DONHANGMOI" also matches. GoBack receives true
                // for the listed source pages and null for any other value, including a null
                // SourcePage.
                var isFromNewOrder = string.Equals(SourcePage, "DonHangMoi", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(SourcePage, "DonHangTuongLai", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(SourcePage, "DonDatTruoc", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(SourcePage, "DonDattruoc", StringComparison.OrdinalIgnoreCase) ||
                                     string.Equals(SourcePage, "TaiQuan", StringComparison.OrdinalIgnoreCase);
                _navigationService?.GoBack(isFromNewOrder ? true : null);
            });
        });
    }

    /// <summary>
    /// True only when a delivery partner is assigned and its cash-on-delivery amount is above zero.
    /// A null amount fails the pattern match and yields false.
    /// </summary>
    private bool IsOrderWithShipperAndCOD()
    {
        if (MerchantOrderObj != null && Helper.ExistDeliveryPartnerAssigned(MerchantOrderObj.deliveryPartner))
        {
            var deliveryPartner = MerchantOrderObj.deliveryPartner;
            return deliveryPartner?.cashOnDeliveryAmount is > 0;
        }

        return false;
    }

    /// <summary>
    /// Amount still to collect, with no clamping. Example: total 150,000 with 50,000 prepaid gives
    /// 100,000. With a shipper on COD, the COD amount is used instead of the total, so COD 200,000
    /// minus prepaid 50,000 gives 150,000. If the prepaid amount is larger, the result is negative.
    /// </summary>
    private decimal GetPaymentDueAmountForCurrentOrder()
    {
        if (MerchantOrderObj == null)
            return 0;

        var prepaidAmount = MerchantOrderObj.prepaidAmount ?? 0;
        if (IsOrderWithShipperAndCOD())
        {
            var deliveryPartner = MerchantOrderObj.deliveryPartner;
            var codAmount = deliveryPartner?.cashOnDeliveryAmount ?? 0;
            return codAmount - prepaidAmount;
        }

        return MerchantOrderObj.totalDisplay - prepaidAmount;
    }

    /// <summary>
    /// Shows the snackbar and hides it after 3 seconds on the UI thread. Each call schedules its
    /// own independent hide.
    /// </summary>
    private void ShowSnackbarMessage(string message)
    {
        SnackbarMessage = message;
        ShowSnackbar = true;
        Task.Delay(3000).ContinueWith(_ =>
        {
            System.Windows.Application.Current?.Dispatcher.Invoke(() => { ShowSnackbar = false; });
        });
    }

    /// <summary>
    /// Rounds to whole units and inserts group separators from the current culture. For example,
    /// 1234567 becomes "1,234,567" under an English culture.
    /// </summary>
    private static string FormatMoney(decimal amount)
    {
        return amount.ToString("#,##0");
    }

    /// <summary>
    /// A null time becomes "--:--". Otherwise the 24-hour format is used, so 18:05 stays "18:05".
    /// </summary>
    private static string FormatTimeOnly(DateTime? dateTime)
    {
        return dateTime == null ? "--:--" : dateTime.Value.ToString("HH:mm");
    }

    /// <summary>
    /// Splits fractional hours into whole hours and rounded minutes. For example, 1.5 gives "1 giờ
    /// 30 phút", 0.25 gives "15 phút", 2.0 gives "2 giờ", and null gives "--".
    /// </summary>
    private static string FormatHourUsage(double? hours)
    {
        if (!hours.HasValue)
            return "--";

        var totalHours = Math.Floor(hours.Value);
        var totalMinutes = (int)Math.Round((hours.Value - totalHours) * 60);
        if (totalHours == 0)
            return $"{totalMinutes} phút";
        if (totalMinutes == 0)
            return $"{(int)totalHours} giờ";
        return $"{(int)totalHours} giờ {totalMinutes} phút";
    }

    /// <summary>
    /// Rounds halves away from zero and clamps to 0..5. For example, 3.5 becomes 4, giving "★★★★☆",
    /// and a negative rating gives five empty stars.
    /// </summary>
    private static string BuildRatingStars(float rating)
    {
        var clamped = Math.Clamp((int)Math.Round(rating, MidpointRounding.AwayFromZero), 0, 5);
        return new string('★', clamped) + new string('☆', 5 - clamped);
    }

    /// <summary>
    /// Renders the text as a PNG QR code with error-correction level Q, 8 pixels per module, black
    /// on white. It returns null for empty input or any generation failure.
    /// </summary>
    private static BitmapImage? GenerateQrBitmapImage(string qrData)
    {
        if (string.IsNullOrEmpty(qrData))
            return null;

        try
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData =
                qrGenerator.CreateQrCode(qrData, QRCodeGenerator.ECCLevel.Q, false, false,
                    QRCodeGenerator.EciMode.Default, -1);
            using var qrCode = new PngByteQRCode(qrCodeData);
            var qrCodeBytes = qrCode.GetGraphic(8, new byte[] { 0, 0, 0 }, new byte[] { 255, 255, 255 });
            var image = new BitmapImage();
            using (var stream = new System.IO.MemoryStream(qrCodeBytes))
            {
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, which is what allows the using
                // block to dispose the stream right after.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.StreamSource = stream;
                image.EndInit();
            }

            // Freezing makes the bitmap read-only, so it can be used from threads other than the
            // one that created it.
            image.Freeze();
            return image;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Restarts delivery polling from scratch. Any existing timer is stopped and unhooked first, so
    /// only one Tick subscription is live, and the in-progress flag is reset.
    /// </summary>
    private void StartDeliveryPolling()
    {
        if (_deliveryPollingTimer != null)
        {
            _deliveryPollingTimer.Stop();
            _deliveryPollingTimer.Tick -= DeliveryPollingTimer_Tick;
            _deliveryPollingTimer = null;
        }

        _isDeliveryPollingInProgress = false;

        _deliveryPollingTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(10)
        };
        _deliveryPollingTimer.Tick += DeliveryPollingTimer_Tick;
        _deliveryPollingTimer.Start();
    }

    /// <summary>
    /// async void because it is an event handler. The flag makes a tick return immediately while a
    /// previous update is still awaiting. Without it, a request slower than 10 seconds would
    /// overlap the next one.
    /// </summary>
    private async void DeliveryPollingTimer_Tick(object? sender, EventArgs e)
    {
        if (_isDeliveryPollingInProgress)
            return;

        _isDeliveryPollingInProgress = true;
        try
        {
            await UpdateDeliveryDetailsAsync();
        }
        finally
        {
            _isDeliveryPollingInProgress = false;
        }
    }

    /// <summary>
    /// Clearing the polling ids also makes any UpdateDeliveryDetailsAsync that is already running
    /// return early on its next call.
    /// </summary>
    public void StopDeliveryPolling()
    {
        _deliveryPollingTimer?.Stop();
        _deliveryPollingTimer = null;
        _isDeliveryPollingInProgress = false;
        _pollingOrderId = null;
        _pollingDeliveryId = null;
    }

    /// <summary>
    /// Shows the combo time section only under these conditions: no top-level item is charged by
    /// time, the order is neither completed nor canceled, exactly one item has combo children
    /// charged by time with a minimum hour usage, and that item has exactly one such child. Any
    /// other shape hides the section. The stored minimum hours stay null, which the countdown
    /// treats as no data.
    /// </summary>
    private void RefreshComboHourlySection(MerchantOrder order)
    {
        _singleHourlyComboMinimumHourUsage = null;
        StopComboCountdownTimer();

        var hasTopLevelTimeCharging = order.items?.Any(i => i.chargingByTimeUsage == true) == true;

        if (hasTopLevelTimeCharging || IsOrderCompleted || IsOrderCanceled)
        {
            ShowComboHourlySection = false;
            return;
        }

        var hourlyItems = order.items?
            .Where(item => item.comboItems?.Any(ci => ci.chargingByTimeUsage == true &&
                ci.minimumHourUsage != null) == true)
            .ToList();

        if (hourlyItems == null || hourlyItems.Count != 1)
        {
            ShowComboHourlySection = false;
            return;
        }

        var hourlyComboItems = hourlyItems[0].comboItems!
            .Where(ci => ci.chargingByTimeUsage == true && ci.minimumHourUsage != null)
            .ToList();

        if (hourlyComboItems.Count != 1)
        {
            ShowComboHourlySection = false;
            return;
        }

        var hourlyComboItem = hourlyComboItems[0];
        _singleHourlyComboMinimumHourUsage = hourlyComboItem.minimumHourUsage;

        ShowComboHourlySection = true;
        ComboStartTimeDisplay = FormatTimeOnly(order.orderStartTime);
        ComboHourUsageDisplay = FormatHourUsageFromDouble(_singleHourlyComboMinimumHourUsage);

        if (order.orderStartTime != null && _singleHourlyComboMinimumHourUsage != null)
        {
            // End time is start plus minimum hours. For example, a start of 18:00 with 2.5 hours
            // shows "20:30".
            var endTime = order.orderStartTime.Value.AddHours(_singleHourlyComboMinimumHourUsage.Value);
            ComboEndTimeDisplay = FormatTimeOnly(endTime);
        }
        else
        {
            ComboEndTimeDisplay = "--:--";
        }

        var state = GlobalCurrentUserState.Instance;
        CanChangeComboOrderTime = !IsOrderCanceled && Helper.CheckPermission(state.Permissions,
            MerchantRolePermission.ALLOW_CHANGE_ORDER_TIME_TAI_QUAN, state.IsTurnOnMerchantRole);

        StartComboCountdownTimer();
    }

    /// <summary>
    /// Updates once immediately so the display is correct before the first one-second tick. It
    /// stops any previous timer first, so repeated calls never leave two timers running.
    /// </summary>
    private void StartComboCountdownTimer()
    {
        StopComboCountdownTimer();
        UpdateComboCountdown();
        _comboCountdownTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _comboCountdownTimer.Tick += ComboCountdownTimer_Tick;
        _comboCountdownTimer.Start();
    }

    public void StopComboCountdownTimer()
    {
        if (_comboCountdownTimer != null)
        {
            _comboCountdownTimer.Stop();
            _comboCountdownTimer.Tick -= ComboCountdownTimer_Tick;
            _comboCountdownTimer = null;
        }
    }

    private void ComboCountdownTimer_Tick(object? sender, EventArgs e)
    {
        UpdateComboCountdown();
    }

    /// <summary>
    /// Recomputes the display from the current clock on every tick, so display errors do not build
    /// up over time. Before the start time it shows the start time instead of a countdown.
    /// </summary>
    private void UpdateComboCountdown()
    {
        if (MerchantOrderObj == null || MerchantOrderObj.orderStartTime == null ||
            _singleHourlyComboMinimumHourUsage == null)
        {
            ComboCountdownDisplay = "--:--";
            IsComboCountdownExpired = false;
            IsComboCountdownWarning = false;
            IsComboNotStartedYet = false;
            return;
        }

        IsComboNotStartedYet = MerchantOrderObj.orderStartTime.Value > DateTime.Now;
        if (IsComboNotStartedYet)
        {
            var startDisplay = MerchantOrderObj.orderStartTime.Value;
            ComboCountdownDisplay = startDisplay.ToString("HH:mm");
            IsComboCountdownExpired = false;
            IsComboCountdownWarning = false;
            return;
        }

        var endTime = MerchantOrderObj.orderStartTime.Value
            .AddHours(_singleHourlyComboMinimumHourUsage.Value);
        var remaining = endTime - DateTime.Now;

        // Flooring to whole seconds means any remaining fraction below one second counts as 0,
        // which is expired. The warning covers 1 to 600 seconds left.
        var totalSeconds = (int)Math.Floor(remaining.TotalSeconds);
        IsComboCountdownExpired = totalSeconds <= 0;
        IsComboCountdownWarning = totalSeconds > 0 && totalSeconds <= 10 * 60; // <= 10 minutes

        if (totalSeconds <= 0)
        {
            ComboCountdownDisplay = "Đã hết giờ";
            return;
        }

        // For example, 3725 seconds shows "1:02:05", and 125 seconds, which is under an hour,
        // shows "02:05".
        var hours = totalSeconds / 3600;
        var minutes = (totalSeconds % 3600) / 60;
        var seconds = totalSeconds % 60;
        ComboCountdownDisplay = hours > 0
            ? $"{hours}:{minutes:D2}:{seconds:D2}"
            : $"{minutes:D2}:{seconds:D2}";
    }

    /// <summary>
    /// Uses the same hour and minute split as FormatHourUsage. For example, 1.5 gives "1 giờ 30
    /// phút".
    /// </summary>
    private static string FormatHourUsageFromDouble(double? hours)
    {
        if (!hours.HasValue)
            return "--";

        var totalHours = Math.Floor(hours.Value);
        var totalMinutes = (int)Math.Round((hours.Value - totalHours) * 60);
        if (totalHours == 0)
            return $"{totalMinutes} phút";
        if (totalMinutes == 0)
            return $"{(int)totalHours} giờ";
        return $"{(int)totalHours} giờ {totalMinutes} phút";
    }

    /// <summary>
    /// Refreshes delivery info for the order being polled. Exceptions are caught and ignored, so
    /// the poll loop keeps ticking.
    /// </summary>
    private async Task UpdateDeliveryDetailsAsync()
    {
        var order = MerchantOrderObj;
        if (order == null || string.IsNullOrEmpty(_pollingOrderId) || string.IsNullOrEmpty(_pollingDeliveryId))
            return;

        try
        {
            if (Helper.IsDeliveryKOrder(order.orderSource))
            {
                // The service receives the order source and the polling order id joined by a fixed
                // separator.
                var orderId = order.orderSource + "@@@@@" + _pollingOrderId;
                var deliveryPartner = await _orderService.UpdateOnlineOrderDeliveryAsync(orderId, _pollingDeliveryId);
                if (deliveryPartner != null)
                {
                    _pollingDeliveryId = deliveryPartner.deliveryID ?? _pollingDeliveryId;
                    order.deliveryPartner = deliveryPartner;
                    // Assigning null first means that reassigning the same instance is seen as a
                    // new value. A setter that skips equal values therefore still raises a change.
                    MerchantOrderObj = null;
                    MerchantOrderObj = order;
                    RefreshDeliveryInfo(order);
                }
                return;
            }

            var updatedOrder = await _orderService.UpdateDeliveryAsync(_pollingOrderId, _pollingDeliveryId);
            if (updatedOrder != null)
            {
                _pollingDeliveryId = updatedOrder.deliveryPartner?.deliveryID ?? _pollingDeliveryId;
                // The payment QR code and the electronic invoice from the previous object are
                // carried over onto the freshly fetched order. The invoice is carried over only
                // when the new order has none, so the display keeps them.
                updatedOrder.restoPaymentQrCode = order.restoPaymentQrCode;
                if (updatedOrder.electronicInvoice == null && order.electronicInvoice != null)
                    updatedOrder.electronicInvoice = order.electronicInvoice;
                MerchantOrderObj = updatedOrder;
                RefreshDisplayProperties();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Line total uses the promotional price when has_promotion is set, with a null quantity
    /// treated as 1. For example, 2 × 35,000 gives "70,000". It returns an empty string when there
    /// is no fare.
    /// </summary>
    public static string FormatItemPrice(MerchantOrderItem item)
    {
        if (item.fare == null)
            return "";
        var quantity = item.quantity ?? 1;
        var basePriceToUse = item.fare.original_price;
        if (item.fare.has_promotion)
        {
            basePriceToUse = item.fare.discount_price;
        }

        var itemTotal = basePriceToUse * (decimal)quantity;
        return FormatMoney(itemTotal);
    }

    /// <summary>
    /// Gives "quantity x unit price", such as "2 x 35,000". A missing fare shows a unit price of 0.
    /// </summary>
    public static string FormatItemDetail(MerchantOrderItem item)
    {
        var quantity = item.quantity ?? 1;
        var price = item.fare?.original_price ?? 0;
        if (item.fare?.has_promotion == true)
        {
            price = item.fare.discount_price;
        }

        return $"{quantity} x {FormatMoney(price)}";
    }

    /// <summary>
    /// Shows the discount value with a leading minus sign, such as "-20,000".
    /// </summary>
    public static string FormatDiscountAmount(MerchantOrderGlobalDiscount discount)
    {
        return "-" + FormatMoney(discount.discountAmountValue);
    }

    /// <summary>
    /// Builds the cancel reason list from the RESTO_ORDER_CANCEL_REASONS JSON setting, skipping
    /// blank entries. Malformed JSON is ignored and leaves only the two built-in reasons.
    /// </summary>
    private void LoadCancelReasonOptions()
    {
        var reasons = new List<string>();
        var settings = GlobalCurrentUserState.Instance.AppSetings;
        if (settings != null && settings.TryGetValue("RESTO_ORDER_CANCEL_REASONS", out var rawJson) &&
            !string.IsNullOrWhiteSpace(rawJson))
        {
            try
            {
                var parsedSetting = JsonSerializer.Deserialize<CancelReasonSetting>(rawJson);
                if (parsedSetting?.cancelReasons != null)
                {
                    reasons.AddRange(parsedSetting.cancelReasons.Where(x => !string.IsNullOrWhiteSpace(x)));
                }
            }
            catch (Exception)
            {
            }
        }

        // One built-in reason is forced to the top and another to the bottom, each only if the
        // setting lacks it. If the setting already contains it, it keeps its original position.
        if (!reasons.Contains("Tạo nhầm đơn"))
        {
            reasons.Insert(0, "Tạo nhầm đơn");
        }

        if (!reasons.Contains("Lý do khác"))
        {
            reasons.Add("Lý do khác");
        }

        // Distinct keeps the first occurrence of each reason. For example, the setting ["A", "A"]
        // yields the top reason, then "A", then the bottom reason.
        CancelReasonOptions = new ObservableCollection<string>(reasons.Distinct());
    }
}
