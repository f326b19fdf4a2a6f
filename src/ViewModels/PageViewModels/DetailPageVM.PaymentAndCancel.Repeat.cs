/*
 * Drives the payment and order-cancel part of the detail page through relay commands. Sidebar
 * commands set a payment label, and a keypad builds the cash amount given. Another path makes a
 * dynamic QR code and shows it in a window. Cash payment runs in two steps: MarkOrderCompleteAsync
 * opens the drawer view and stores the typed amounts per table, then CompleteCashDrawerPayment
 * confirms through IPaymentService and returns the page to the table list. PaymentGivingAmount
 * holds the raw digits, and two display strings come from it: the amount prepared, and the change,
 * which is that amount minus paymentOrderTotal and never below zero. Cancel flows read the
 * cancelReason set by SelectCancelReason, hide the detail sidebar and clear the order grid before
 * calling services, then rebuild the table cards through parentWindow.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Newtonsoft.Json;
using System.Text.Json;
using Ralvelia.Constants;
using Ralvelia.Messages;
using Ralvelia.Services;
using Ralvelia.Helpers;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Ralvelia.Services.Api;
using Ralvelia.Services.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Win32;
using static Ralvelia.Services.OrderCardService;
using Ralvelia.Windows;

namespace Ralvelia.ViewModels.PageViewModels;

public partial class DetailPageVM : ObservableObject
{
    // ========== MOMO DETAIL MODAL - CÁC LỰA CHỌN KHÁC ==========
    [RelayCommand]
    private void SelectMomoDetailOtherPayment()
    {
        // Each sidebar command in this group only writes a fixed label into its own
        // OtherPaymentType property; nothing else is read or changed.
        MomoDetailOtherPaymentType = "Thanh toán momo";
    }

    // ========== CARDSCAN DETAIL MODAL SIDEBAR ==========
    [RelayCommand]
    private void SelectCardScanDetailOtherPayment()
    {
        CardScanDetailOtherPaymentType = "thanh toan bang card";
    }

    // ========== GRAB VOUCHER DETAIL MODAL SIDEBAR ==========
    [RelayCommand]
    private void SelectGrabVoucherDetailOtherPayment()
    {
        GrabVoucherDetailOtherPaymentType = "Thanh toán grab voucher";
    }

    // ========== PAY LATER DETAIL MODAL SIDEBAR ==========
    [RelayCommand]
    private void SelectPayLaterDetailOtherPayment()
    {
        PayLaterDetailOtherPaymentType = "thanh toán trả sau";
    }

    /// <summary>
    /// Sets the whole given amount in one step. Blank or whitespace input is ignored and leaves
    /// every amount and display as it was.
    /// </summary>
    [RelayCommand]
    private void SetPaymentGivingAmount(string? value)
    {
        if (!string.IsNullOrWhiteSpace(value))
        {
            var normalized = value.Trim();
            PaymentGivingAmount = normalized;
            // Both displays start as the given amount; the change display is then replaced only
            // when the amount parses as a number.
            PaymentPrepareForCustomerDisplay = NumberFormatHelper.FormatMoney(value);
            PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(value);

            if (double.TryParse(normalized, out var topay))
            {
                if (double.TryParse(paymentOrderTotal, out var sum))
                {
                    // Worked example: given 200000 against a total of 150000 gives 50000 change;
                    // given 100000 would give -50000, which the next line clamps to 0.
                    var back = topay - sum;
                    if (back < 0) back = 0;
                    // The "0" format drops any fraction before the value reaches FormatMoney.
                    PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(back.ToString("0"));
                }
                else
                {
                    // When paymentOrderTotal is not numeric, the change display falls back to the
                    // whole given amount.
                    PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(normalized);
                }
            }
        }
    }

    /// <summary>
    /// Keypad handler that edits PaymentGivingAmount as a digit string. "⌫" removes the last
    /// character, "000" appends three zeros, and any other key text is appended as is. After each
    /// edit, the prepared display and the change display are worked out again from the new string
    /// and paymentOrderTotal.
    /// </summary>
    [RelayCommand]
    private void AppendPaymentDigits(string? value)
    {
        // Null or empty key text does nothing.
        if (string.IsNullOrEmpty(value)) return;

        var current = PaymentGivingAmount ?? string.Empty;

        // A lone "0" is a placeholder: the next key replaces it instead of adding to it, so "0"
        // then "5" gives "5", not "05".
        if (current == "0")
        {
            if (value == "⌫")
            {
                // Erasing the placeholder leaves an empty amount, while both displays show 0.
                PaymentGivingAmount = string.Empty;
                PaymentPrepareForCustomerDisplay = "0";
                PaymentBackCustomerDisplay = "0";
            }
            else
            {
                PaymentGivingAmount = value;
                PaymentPrepareForCustomerDisplay = NumberFormatHelper.FormatMoney(value);
                // In this branch the change is not worked out against the total, so the change
                // display shows the entered key until the next key press.
                PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(value);
            }
        }
        else if (value == "⌫")
        {
            // On an already empty amount the backspace stores nothing new and only resets both
            // displays to 0.
            var newValue = current;
            if (newValue.Length > 0)
            {
                // The range [..^1] drops the last character, so "12500" becomes "1250".
                newValue = newValue[..^1];
                PaymentGivingAmount = newValue;
            }

            if (string.IsNullOrEmpty(newValue))
            {
                PaymentPrepareForCustomerDisplay = "0";
                PaymentBackCustomerDisplay = "0";
            }
            else
            {
                PaymentPrepareForCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);
                // Change is worked out only when both strings parse; otherwise the change display
                // shows the remaining amount.
                if (double.TryParse(newValue, out var topay) && double.TryParse(paymentOrderTotal, out var sum))
                {
                    var back = topay - sum;
                    if (back < 0) back = 0;
                    PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(back.ToString("0"));
                }
                else
                {
                    PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);
                }
            }
        }
        else if (value == "000")
        {
            // Appending "000" to an empty amount is ignored; "15" becomes "15000".
            if (current.Length > 0)
            {
                var newValue = current + "000";
                PaymentGivingAmount = newValue;
                PaymentPrepareForCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);
                PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);

                if (double.TryParse(newValue, out var topay))
                {
                    if (double.TryParse(paymentOrderTotal, out var sum))
                    {
                        var back = topay - sum;
                        if (back < 0) back = 0;
                        PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(back.ToString("0"));
                    }
                    else
                    {
                        PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);
                    }
                }
                else
                {
                    // Reached when the longer string no longer parses as a double; the change
                    // display then keeps the raw amount.
                    PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);
                }
            }
        }
        else
        {
            // Any other key text is appended without checks. If the result is not numeric, the
            // change is not worked out and the change display equals the amount.
            var newValue = current + value;
            PaymentGivingAmount = newValue;
            PaymentPrepareForCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);
            PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);

            if (double.TryParse(newValue, out var topay))
            {
                if (double.TryParse(paymentOrderTotal, out var sum))
                {
                    var back = topay - sum;
                    if (back < 0) back = 0;
                    PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(back.ToString("0"));
                }
                else
                {
                    PaymentBackCustomerDisplay = NumberFormatHelper.FormatMoney(newValue);
                }
            }
        }
    }

    /// <summary>
    /// Builds a dynamic QR for paymentOrderTotal through VietQRService and stores the image,
    /// content, amount and order code in the PaymentDynamicQr properties, which
    /// GeneratePaymentVietQrAsync reads next.
    /// </summary>
    [RelayCommand]
    private async Task GenerateDynamicQrAsync()
    {
        // The total is parsed with the invariant culture and NumberStyles.Any and must be above
        // zero. For example, "", "0" or "abc" show a warning and leave the stored QR values as
        // they were.
        if (string.IsNullOrWhiteSpace(paymentOrderTotal) ||
            !decimal.TryParse(paymentOrderTotal, NumberStyles.Any, CultureInfo.InvariantCulture, out var decimalTotal) ||
            decimalTotal <= 0)
        {
            MessageBox.Show("Số tiền không hợp lệ để tạo QR động", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        try
        {
            // The four results are stored only after the call returns. After an exception the
            // previous values stay, which is why GeneratePaymentVietQrAsync checks
            // paymentDynamicQrImage after calling this.
            var (qrImage, dynamicQRContent, amount, orderCode) = await VietQRService.GenerateDynamicQRAsync(decimalTotal);
            PaymentDynamicQrImage = qrImage;
            PaymentDynamicQrContent = dynamicQRContent;
            PaymentDynamicQrAmount = amount;
            PaymentDynamicQrOrderCode = orderCode;

            ApiLogger.LogInfo("DetailPageVM", $"✅ Tạo QR động thành công: amount={amount}, orderCode={orderCode}, qrContent={dynamicQRContent}");
        }
        catch (Exception ex)
        {
            // Failures are logged and shown but not rethrown, so awaiting callers carry on
            // normally.
            ApiLogger.LogError("DetailPageVM", $"❌ Lỗi tạo QR động: {ex.Message}", ex);
            MessageBox.Show($"Lỗi tạo QR động: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }


    /// <summary>
    /// Shows the QR payment window for the current table after making sure there are order lines, a
    /// positive total and a dynamic QR image.
    /// </summary>
    [RelayCommand]
    private async Task GeneratePaymentVietQrAsync()
    {
        // An empty paymentOrderList is reloaded from the active order stored under the current
        // table name. When VietQRService reports ONLINE, the command returns at once instead.
        if (paymentOrderList.Count == 0)
        {
            if (VietQRService.CurrentApiStatus == VietQRService.APIStatus.ONLINE)
            {
                VietQRService.CurrentApiStatus = VietQRService.APIStatus.ONLINE;
                return;
            }
            var order = CurrentSelectTableName;
            if (string.IsNullOrEmpty(order))
            {
                return;
            }

            using var scope0 = AppServices.CreateScope();
            var uow0 = scope0.ServiceProvider.GetRequiredService<IUnitOfWork>();
            // The repository lookup is waited on synchronously through Result.
            var openOrder = uow0.ActiveOrdersRepository.GetByIdAsync(order).Result;
            if (openOrder != null)
            {
                // A null Data keeps the current list, so the second empty check below decides
                // whether to stop.
                paymentOrderList = openOrder.Data ?? paymentOrderList;
            }

            if (paymentOrderList.Count == 0)
            {
                MessageBox.Show("Bàn này hiện không có sản phẩm nào để thanh toán.", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
        }

        // Unlike GenerateDynamicQrAsync, this parses the total as an integer, so "150000.5" or
        // "150,000" becomes 0 and is refused below.
        decimal decimalTotal = int.TryParse(paymentOrderTotal, NumberStyles.Integer, CultureInfo.InvariantCulture, out var total)
            ? total
            : 0;

        if (decimalTotal <= 0)
        {
            MessageBox.Show("Không thể tạo mã VietQR cho đơn này vì số tiền phải lớn hơn 0.", "Lỗi",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Thanh toán VietQR yêu cầu QR động.
        // Nếu chưa có QR động thì tự động tạo trước khi hiển thị QR.
        if (paymentDynamicQrImage == null)
        {
            // Generation errors are already shown inside GenerateDynamicQrAsync; the image check
            // that follows turns them into a stop here.
            await GenerateDynamicQrAsync();

            if (paymentDynamicQrImage == null)
            {
                MessageBox.Show(
                    "Không thể tạo mã QR động để thanh toán.\nVui lòng kiểm tra lại cấu hình VietQR/API và thử lại.",
                    "Lỗi",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }
        }

        var showWindow = new ShowVietQrWindow();
        // The amount returned with the QR is preferred; the parsed total is used only when that
        // amount is zero or less.
        var displayAmount = paymentDynamicQrAmount > 0 ? paymentDynamicQrAmount : decimalTotal;
        showWindow.DataContext = new Ralvelia.ViewModels.WindowViewModels.ShowVietQrWindowVM(
            paymentDynamicQrImage,
            CurrentSelectTableName,
            displayAmount,
            paymentDynamicQrContent,
            paymentDynamicQrOrderCode,
            showWindow);
        // Show is not modal, so the command returns while the QR window stays open.
        showWindow.Show();
    }

    /// <summary>
    /// Opens the manual-completion modal after reading the change owed to the table from the
    /// formatted change display.
    /// </summary>
    [RelayCommand]
    private void OpenManualCompleteModal()
    {
        // Tính tiền khách DƯ TRẢ về cho bàn hiện tại dựa trên PaymentBackCustomerDisplay
        int backToTableMoney = 0;
        if (!string.IsNullOrWhiteSpace(PaymentBackCustomerDisplay))
        {
            // Only digit characters are kept, so separators and currency text are dropped; a
            // display such as "50,000 đ" yields 50000.
            var digits = new string(PaymentBackCustomerDisplay.Where(char.IsDigit).ToArray());
            // A digit string beyond the int range fails the parse and leaves the change at 0.
            if (!string.IsNullOrEmpty(digits) && int.TryParse(digits, out var back))
            {
                backToTableMoney = back;
            }
        }

        BackToTableMoneyFromPayment = backToTableMoney;

        if (backToTableMoney > 0)
        {
            ApiLogger.LogInfo("DetailPageVM", $"💰 Dư trả cho bàn: {backToTableMoney}");
        }

        // Clearing the confirm time lets MarkOrderCompleteAsync stamp the current time when no
        // time was chosen.
        ManualConfirmDateTime = null;
        IsManualCompleteModalVisible = true;
    }

    [RelayCommand]
    private void CloseManualCompleteModal()
    {
        // Resets the same three values that OpenManualCompleteModal sets, so the next open starts
        // fresh.
        IsManualCompleteModalVisible = false;
        BackToTableMoneyFromPayment = 0;
        ManualConfirmDateTime = null;
    }

    // ========== THANH TOÁN TIỀN MẶT TRONG NGĂN KÉO ==========

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task MarkOrderCompleteAsync(bool? isPrintBill)
    {
        // Switches the current table into the cash-drawer payment view. AllowConcurrentExecutions
        // = false stops the command from starting again while a run is in progress.
        try
        {
            // Without a selected table nothing changes, not even the modal visibility.
            if (string.IsNullOrEmpty(CurrentSelectTableName))
                return;

            // Nếu ConfirmDateTime null (chưa qua modal confirm), tự động lấy current time
            if (ManualConfirmDateTime == null)
            {
                // Calls that skip the confirm modal get the local current time as the confirm
                // time.
                ManualConfirmDateTime = DateTime.Now;
            }

            // Đóng modal nghiệp vụ
            IsManualCompleteModalVisible = false;
            IsPaymentInDrawer = true;

            using var scope = AppServices.CreateScope();
            var orderCardService = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.OrderCardService>();
            var paymentService = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.Interfaces.IPaymentService>();

            var tableName = CurrentSelectTableName;
            ApiLogger.LogInfo("DetailPageVM", $"Mở ngăn kéo thanh toán tiền mặt cho bàn {tableName}");
            // Khôi phục dư trả cho bàn hiện tại khi mở lại ngăn kéo
            if (BackToTableMoneyFromPayment <= 0 && OtherMoneyOrderTable.TryGetValue(tableName, out var saved) && saved > 0)
            {
                // The per-table cache in OtherMoneyOrderTable supplies the change only when none
                // was set in this session, and only when the cached value is positive.
                BackToTableMoneyFromPayment = saved;
                ApiLogger.LogInfo("DetailPageVM", $"💰 Khôi phục dư trả cho bàn từ cache: {saved}");
            }

            // The typed amount and change displays are written into the per-table dictionary
            // through a ref to the backing field, so the service can also replace the dictionary
            // instance this view model holds.
            orderCardService.UpdateOtherMoneyOrderTableDict(
                tableName,
                PaymentPrepareForCustomerDisplay,
                PaymentBackCustomerDisplay,
                ref otherMoneyOrderTable);

            // Gọi service để mở ngăn kéo thanh toán: tính toán dữ liệu và set các property ObservableObject
            paymentService.OpenCashDrawerPayment(this);

            // Set again after the service call, which receives this view model, so the final state
            // shows the drawer; zoom is turned off and the window state goes back to Normal.
            IsPaymentInDrawer = true;
            IsZoomed = false;
            WindowState = WindowState.Normal;

            ApiLogger.LogInfo("DetailPageVM", $"✅ Đã mở ngăn kéo thanh toán cho bàn {tableName} (ma={ManualConfirmReason ?? string.Empty})");
        }
        catch (Exception ex)
        {
            ApiLogger.LogError("DetailPageVM", "Lỗi khi mở ngăn kéo thanh toán hoàn thành thủ công", ex);
            MessageBox.Show($"Lỗi khi mở ngăn kéo thanh toán: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // ========== THANH TOÁN TIỀN MẶT TRONG NGĂN KÉO (BACKEND CALL) ==========
    [RelayCommand]
    private async void CompleteCashDrawerPayment()
    {
        // Finishes the cash-drawer payment. It confirms completion for the table through
        // IPaymentService, marks the table paid in the local dictionary, then resets the page to
        // the table list with the Dine-in label selected.
        try
        {
            if (string.IsNullOrEmpty(CurrentSelectTableName))
                return;

            using var scope = AppServices.CreateScope();
            var paymentService = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.Interfaces.IPaymentService>();
            var orderCardService = scope.ServiceProvider.GetRequiredService<OrderCardService>();

            var tableName = CurrentSelectTableName;
            var reason = ManualConfirmReason ?? string.Empty;
            var dueBackMoney = paymentService.CalculateDueBackMoney(this);
            // A blank paymentStaffHandle stops the completion before any service call and asks the
            // user to sign in again.
            if (string.IsNullOrWhiteSpace(paymentStaffHandle))
            {
                ApiLogger.LogInfo("DetailPageVM", "⚠️ Không thể hoàn thành thanh toán: paymentStaffHandle rỗng");
                Growl.Warning(
                    "Không thể hoàn thành thanh toán.\nVui lòng đăng nhập lại để có staffCode.");
                return;
            }
            var tableCompleted = await paymentService.MarkTableCompletedAsync(
                tableName,
                paymentStaffHandle,
                reason);

            // A false result keeps the drawer open and the table unpaid, so the user can try
            // again.
            if (!tableCompleted)
            {
                ApiLogger.LogInfo("DetailPageVM", $"⚠️ Thất bại khi gọi MarkTableCompletedAsync cho thanh toán ngăn kéo bàn {tableName}");
                Growl.Warning(
                    $"Không thể xác nhận thanh toán cho bàn {tableName}.\n" +
                    "Vui lòng kiểm tra kết nối API hoặc thử lại sau.");
                return;
            }

            // Đánh dấu đã thanh toán trong cache và local dict
            orderCardService.UpdateIsPaidOrderTableDict(tableName);

            // Đóng ngăn kéo thanh toán
            IsPaymentInDrawer = false;

            // Reset trạng thái và trả về danh sách bàn giống luồng MarkOrderCompleteAsync
            IsDetailOrder = false;
            IsPaymentCompleted = true;
            // The column-span layout is saved before the order grid is cleared and the card list
            // is rebuilt, then applied again afterwards.
            parentWindow.SaveColSpanInfo();
            CurrentSelectTableName = string.Empty;
            parentWindow.MainOrderContainerGrid.Children.Clear();
            parentWindow.TablesCards.ItemsSource = parentWindow.CreateTableCardList();
            winFormClickButtonName = string.Empty;
            parentWindow.ApplyColSpanInfo();
            parentWindow.RemoveColumnWidthAnimationAfterCompletion();

            // winFormClickButtonName was cleared just above, so this branch runs on every
            // completion and the label selection goes back to Dine-in.
            if (winFormClickButtonName == string.Empty)
            {
                IsDineInLabelClicked = true;
                IsTakeAwayLabelClicked = false;
                IsDeliveryLabelClicked = false;
                IsImmediateLabelClicked = false;
                IsPrepaidLabelClicked = false;
            }

            // tableName was captured before CurrentSelectTableName was cleared, so the message
            // still names the completed table.
            AppServices.MessageService.ShowMessage(
                $"Đã hoàn thành order bằng tiền mặt cho bàn {tableName}",
                tableName);
            ApiLogger.LogInfo("DetailPageVM", $"✅ Thanh toán bằng tiền mặt trong ngăn kéo và hoàn thành order bàn {tableName}");
        }
        catch (Exception ex)
        {
            // Any failure, including one from the parent window calls, is logged and shown in a
            // message box.
            ApiLogger.LogError("DetailPageVM", "Lỗi khi thanh toán tiền mặt trong ngăn kéo", ex);
            MessageBox.Show($"Lỗi khi thanh toán tiền mặt: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // 1) Mở modal chọn lý do hủy (ẩn tất cả fieldset khác, mở modal với tiêu đề "LÝ DO HỦY ĐƠN HÀNG")
    [RelayCommand]
    private async Task OpenCancelModalAsync()
    {
        // Opens the cancel-reason modal, or the edit-cancel modal when a cancel has already been
        // completed. An empty paymentOrderCode stops with a warning before any visibility changes.
        try
        {
            if (IsCancelCompleted)
            {
                OpenCancelCompletedModal();
                return;
            }

            if (string.IsNullOrWhiteSpace(paymentOrderCode))
            {
                ApiLogger.LogInfo("DetailPageVM", "⚠️ Không có paymentOrderCode - không hiển thị modal chọn lý do hủy");
                Growl.Warning("Không thể hủy đơn: không tìm thấy mã đơn hàng (paymentOrderCode rỗng).");
                return;
            }

            IsDetailRightMenuVisible = false;
            ShowAllPaymentMethods();
            IsCancelModalVisible = true;

            // Reset mọi fieldset thêm vào, dừng nhá ngay lập tức
            IsCancelObstructionsVisible = false;
            IsCancelConsultationVisible = false;
            IsCancelProcessingOrderVisible = false;

            // Awaiting a completed task adds no delay; the method runs to the end synchronously.
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            ApiLogger.LogError("DetailPageVM", "Lỗi khi mở modal chọn lý do hủy", ex);
        }
    }

    // 1b) Mở modal EDIT CANCEL (when IsCancelCompleted == true) - Title shows "HỦY ĐƠN SỬA" and fieldset hides automatically
    [RelayCommand]
    private void OpenCancelCompletedModal()
    {
        // Sets IsCancelCompleted itself, so later calls to OpenCancelModalAsync come back to this
        // edit modal. It also hides the regular cancel modal and all three sub-fieldsets.
        try
        {
            IsCancelCompleted = true;
            IsCancelEditModalVisible = true;

            IsCancelModalVisible = false;
            IsCancelObstructionsVisible = false;
            IsCancelConsultationVisible = false;
            IsCancelProcessingOrderVisible = false;

            ApiLogger.LogInfo("DetailPageVM", $"✅ Đã mở modal HỦY ĐƠN SỬA cho bàn {CurrentSelectTableName}");
        }
        catch (Exception ex)
        {
            ApiLogger.LogError("DetailPageVM", "Lỗi khi mở modal hủy đơn sửa", ex);
        }
    }

    [RelayCommand]
    private void CloseCancelModal()
    {
        // Closes both cancel modals and clears IsCancelCompleted and cancelReason, so the next
        // OpenCancelModalAsync shows the reason modal and a reason must be picked again.
        IsCancelModalVisible = false;
        IsCancelEditModalVisible = false;
        IsCancelCompleted = false;
        IsCancelObstructionsVisible = false;
        IsCancelConsultationVisible = false;
        IsCancelProcessingOrderVisible = false;
        cancelReason = string.Empty;
    }

    // Khi người dùng chọn level 1, kiểm tra tiếp naming cancelReason
    [RelayCommand]
    private void SelectCancelReason(string reason)
    {
        // Blank input leaves the previous reason and every fieldset as they were.
        if (string.IsNullOrWhiteSpace(reason)) return;

        // For example, "Chướng ngại" is stored, keeps the modal open and shows only the
        // obstructions fieldset. A reason not listed below is still stored but hides all three
        // fieldsets.
        cancelReason = reason;

        ApiLogger.LogInfo("DetailPageVM", $"Chọn lý do hủy: {reason}");

        // Nếu chọn một level 1 chung (khác nghiệp vụ từng cách riêng), tiếp tục mở fieldset chung:
        if (IsCancelLevel1Reason(reason))
        {
            // The three checks below override this reset; each reason opens at most one
            // sub-fieldset and closes the other two.
            IsCancelModalVisible = true;
            IsCancelObstructionsVisible = false;
            IsCancelConsultationVisible = false;
            IsCancelProcessingOrderVisible = false;
        }

        // Mở fieldset con khi user chọn từng label của Vật cản
        if (reason == "Vật cản" || reason == "Chướng ngại")
        {
            IsCancelObstructionsVisible = true;
        }
        else
        {
            IsCancelObstructionsVisible = false;
        }

        // Mở fieldset con khi user chọn nghiệp vụ Tu vấn
        if (reason == "Tu vấn sau tuo vấn")
        {
            IsCancelConsultationVisible = true;
        }
        else
        {
            IsCancelConsultationVisible = false;
        }

        // Mở fieldset con khi user chọn nghiệp vụ xử Lý đơn hàng
        if (reason == "Xử lý đơn hàng" || reason == "Xử Lý đơn hàng")
        {
            // Comparisons are exact and case-sensitive; only these two spellings open the
            // processing fieldset.
            IsCancelProcessingOrderVisible = true;
        }
        else
        {
            IsCancelProcessingOrderVisible = false;
        }
    }

    // 2) Xác nhận hủy đơn hàng
    // ========== CONFIRM CANCEL ORDER - MAIN ORDER METHOD ==========
    [RelayCommand]
    private async Task ConfirmCancelOrderAsync()
    {
        // Cancels the current order. It needs a chosen reason and an order code, closes the detail
        // view first, then either starts two background cancel calls or awaits MoveToHistoryAsync,
        // and finally rebuilds the table cards.
        try
        {
            if (string.IsNullOrWhiteSpace(cancelReason))
            {
                MessageBox.Show("Vui lòng chọn lý do hủy", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var scope = AppServices.CreateScope();
            var orderCardService = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.OrderCardService>();
            var uow = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.Interfaces.IUnitOfWork>();
            var checkoutRepository = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.Interfaces.ICheckoutRepository>();
            var paymentResultRepository = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.Interfaces.IPaymentResultRepository>();
            var planningRepo = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.Interfaces.IPlanningRepository>();

            // These values are copied into locals before CurrentSelectTableName is cleared and
            // ClearCancelReasonInputs empties cancelReason, so the calls and messages below still
            // see them.
            var orderCode = paymentOrderCode ?? string.Empty;
            var tableName = CurrentSelectTableName;
            var cancelReasonText = cancelReason ?? string.Empty;

            if (string.IsNullOrWhiteSpace(orderCode))
            {
                ApiLogger.LogInfo("DetailPageVM", "⚠️ Không hủy được đơn hàng vì paymentOrderCode rỗng");
                Growl.Warning("Không hủy được đơn hàng vì không tìm thấy mã đơn (paymentOrderCode rỗng).");
                return;
            }

            ApiLogger.LogInfo("DetailPageVM", $"Xác nhận hủy đơn hàng. Mã đơn: {orderCode}, lý do: {cancelReason}");

            // Bước 0: Ẩn sidebar TRƯỚC KHI gọi API (tránh async transition phức tạp)
            IsDetailOrder = false;
            IsCancelModalVisible = false;
            // The UI is reset before any service call, so when a call throws, the detail view is
            // already closed and only the error box reports the failure.
            parentWindow.SaveColSpanInfo();
            winFormClickButtonName = string.Empty;
            CurrentSelectTableName = string.Empty;

            ClearCancelReasonInputs();

            // Xóa sạch Grid trước để không còn Grid nào của card cũ bắt và block event
            parentWindow.MainOrderContainerGrid.Children.Clear();
            parentWindow.ApplyColSpanInfo();
            parentWindow.RemoveColumnWidthAnimationAfterCompletion();

            // Nếu Kdelivery bắt buộc phải hủy đơn đẩy 2 Api này ngầm song song, thay vì Move History cũ
            bool isKDelivery = CurrentSelectTableInfo?.IsKDelivery == true && CurrentSelectTableInfo.Qty > 1;
            if (isKDelivery)
            {
                ApiLogger.LogInfo("DetailPageVM", $"Discarding order by CheckOutCancelAsync / PaymentResultByOrderCancelAsync (Fire-and-forget background jobs) for KDelivery order {orderCode}");
                // The task is not awaited, so its exceptions do not reach the catch below and the
                // success message can appear before the calls end; the second call starts only
                // after the first one completes.
                _ = Task.Run(async () =>
                {
                    // Tiến trình ngầm độc lập không lệ thuộc UI Thread
                    await checkoutRepository.CheckOutCancelAsync(orderCode, activeStaffCode, cancelReasonText);
                    await paymentResultRepository.PaymentResultByOrderCancelAsync(orderCode);
                });
            }
            else
            {
                // Async pipeline cho légacy
                await orderCardService.MoveToHistoryAsync(orderCode, activeStaffCode, cancelReasonText);
            }

            // Reload lại toàn bộ UI danh sách Cards để dập SelectionChanged
            parentWindow.TablesCards.ItemsSource = parentWindow.CreateTableCardList();

            AppServices.MessageService.ShowMessage(
                $"Đã hủy đơn hàng {orderCode}",
                tableName);
            ApiLogger.LogInfo("DetailPageVM", $"✅ Hủy đơn hàng thành công: {orderCode}");
        }
        catch (Exception ex)
        {
            ApiLogger.LogError("DetailPageVM", "Lỗi khi hủy đơn hàng", ex);
            MessageBox.Show($"Lỗi khi hủy đơn hàng: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    // 2b) Chuyển đơn về lịch sử và xóa khỏi bàn hiện tại (GIỮ như logic gốc)
    // ========== MOVE TO HISTORY - SECONDARY ORDER METHOD ==========
    [RelayCommand]
    private async Task MoveToHistoryAsync()
    {
        // Archives the current order with the chosen reason through
        // OrderCardService.MoveToHistoryAsync. It uses the same checks and UI reset order as
        // ConfirmCancelOrderAsync but always awaits the history call. An empty order code returns
        // silently after logging.
        try
        {
            if (string.IsNullOrWhiteSpace(cancelReason))
            {
                MessageBox.Show("Vui lòng chọn lý do hủy", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            using var scope = AppServices.CreateScope();
            var orderCardService = scope.ServiceProvider.GetRequiredService<Ralvelia.Services.OrderCardService>();

            var orderCode = paymentOrderCode ?? string.Empty;
            var tableName = CurrentSelectTableName;
            var cancelReasonText = cancelReason ?? string.Empty;

            if (string.IsNullOrWhiteSpace(orderCode))
            {
                ApiLogger.LogInfo("DetailPageVM", "⚠️ Không hủy được đơn hàng vì paymentOrderCode rỗng (MoveToHistory)");
                return;
            }

            ApiLogger.LogInfo("DetailPageVM", $"Chuyển đơn hủy về lịch sử. Mã đơn: {orderCode}, lý do: {cancelReason}");

            // Ẩn sidebar TRƯỚC KHI gọi API
            IsDetailOrder = false;
            IsCancelModalVisible = false;
            parentWindow.SaveColSpanInfo();
            winFormClickButtonName = string.Empty;
            CurrentSelectTableName = string.Empty;

            ClearCancelReasonInputs();

            // Xóa sạch UI Grid cũ
            parentWindow.MainOrderContainerGrid.Children.Clear();
            parentWindow.ApplyColSpanInfo();
            parentWindow.RemoveColumnWidthAnimationAfterCompletion();

            // Khởi chạy API event ngầm
            await orderCardService.MoveToHistoryAsync(orderCode, activeStaffCode, cancelReasonText);

            // Tải lại Danh sách bàn trên UI
            parentWindow.TablesCards.ItemsSource = parentWindow.CreateTableCardList();

            AppServices.MessageService.ShowMessage(
                $"Bàn {tableName} đã hủy đơn. Đơn {orderCode} đã chuyển về lịch sử.",
                tableName);

            ApiLogger.LogInfo("DetailPageVM", $"✅ Đã chuyển đơn {orderCode} về lịch sử và giải phóng bàn {tableName}");
        }
        catch (Exception ex)
        {
            ApiLogger.LogError("DetailPageVM", "Lỗi khi chuyển đơn về lịch sử", ex);
            MessageBox.Show($"Lỗi khi chuyển đơn về lịch sử: {ex.Message}", "Lỗi", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void ClearCancelReasonInputs()
    {
        // Unlike CloseCancelModal, this leaves IsCancelEditModalVisible and IsCancelCompleted
        // unchanged.
        cancelReason = string.Empty;
        IsCancelModalVisible = false;
        IsCancelObstructionsVisible = false;
        IsCancelConsultationVisible = false;
        IsCancelProcessingOrderVisible = false;
    }

    private bool IsCancelLevel1Reason(string reason)
    {
        // Exact, case-sensitive matches. "xử Lý đơn hàng" counts as a level-1 reason here but
        // opens no sub-fieldset in SelectCancelReason.
        return reason == "Vật cản" || reason == "Chướng ngại"
            || reason == "Tu vấn sau tuo vấn"
            || reason == "xử Lý đơn hàng" || reason == "Xử Lý đơn hàng" || reason == "Xử lý đơn hàng";
    }
}
