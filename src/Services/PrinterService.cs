/*
 * Checks and sends the desktop app's print jobs, and reports printed state back to the server.
 * Each print method checks its payload and the printer setting. It shows a warning dialog and
 * returns early when something is missing or the desktop app does not support the printer type;
 * otherwise it hands the job to the static XPrinter class. OpenCashDrawerOnlyAsync picks one
 * drawer-capable printer from the main and additional settings. The mark-printed methods post to
 * the C2 server first, retry on the base server, and change the order's print fields only when a
 * post succeeds.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Config;
using Ralvelia.State;
using Ralvelia.Utils;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.Services
{
    /// <summary>
    /// Keeps no per-call state besides the injected services; every print and drawer call goes
    /// through static XPrinter methods.
    /// </summary>
    public class PrinterService : IPrinterService
    {
        private readonly ISettingsService _settingsService;
        /// <summary>
        /// Supplies the bearer token sent with both mark-printed requests.
        /// </summary>
        private readonly IAuthService _authService;

        public PrinterService(ISettingsService settingsService, IAuthService authService)
        {
            _settingsService = settingsService;
            _authService = authService;
        }

        public async Task PrintTestPage(PrinterSetting printerSetting, Dictionary<string, string> appSettings, object user)
        {
            // A setting without an IP counts as no printer configured, so the user is asked to set
            // one up and nothing is sent.
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // A null printerType is checked as XPRINTER, so an unset type is judged by the same
            // rule as an XPrinter.
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này. Chỉ hỗ trợ: XPrinter (Wifi/LAN), XPrinter (Bluetooth), XPrinter (USB).", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The test page uses only the printer setting; appSettings and user are accepted but
            // not passed on.
            await XPrinter.PrintTestPage(printerSetting);
        }
        // BILL
        public async Task<MerchantOrder> PrintOrder(PrinterSetting printerSetting, MerchantOrder merchantOrder, PrinterOption printerOption, Dictionary<string, string> appSettings, object user)
        {
            // Printer checks come before the order check here, so with both missing the user sees
            // the set-up-printer warning. The other print methods check their payload first.
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                // The caller's order is handed back unchanged whenever nothing is printed.
                return merchantOrder;
            }
            if (merchantOrder == null)
            {
                MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return merchantOrder;
            }
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return merchantOrder;
            }
            // The returned order is whatever XPrinter.Print gives back; this is the only bill path
            // that forwards appSettings and user along with the option.
            return await XPrinter.Print(printerSetting, merchantOrder, printerOption, appSettings, user);
        }
        // HỦY
        public async Task<MerchantOrder> PrintCanceled(PrinterSetting printerSetting, MerchantOrder merchantOrder, PrinterOption printerOption, Dictionary<string, string> appSettings, object user)
        {
            // Unlike PrintOrder, the missing-order warning takes priority over the missing-printer
            // one.
            if (merchantOrder == null)
            {
                MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return merchantOrder;
            }
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return merchantOrder;
            }
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return merchantOrder;
            }
            // Only the setting, order and option reach the cancel print; appSettings and user are
            // not forwarded.
            return await XPrinter.PrintCanceled(printerSetting, merchantOrder, printerOption);
        }
        // QR CODE
        public async Task PrintQRCode(PrinterSetting printerSetting, QRReceiptInfo receiptInfo, Dictionary<string, string> appSettings, object user)
        {
            // QR receipt printing follows the same three guards in order: payload present, printer
            // IP set, printer type supported.
            if (receiptInfo == null)
            {
                MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await XPrinter.PrintQRCode(printerSetting, receiptInfo, appSettings, user);
        }

        // QR CODE SERVICE (Table)
        public async Task PrintQRTableServiceCode(PrinterSetting printerSetting, QRTableServiceInfo tableServiceInfo, Dictionary<string, string> appSettings, object user)
        {
            // The table-service QR uses the same guard order, with the same missing-order wording
            // as the receipt QR.
            if (tableServiceInfo == null)
            {
                MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await XPrinter.PrintQRTableServiceCode(printerSetting, tableServiceInfo, appSettings, user);
        }
        // QR FEEDBACK
        public async Task PrintQRFeedback(PrinterSetting printerSetting, QRFeedbackInfo feedbackInfo, Dictionary<string, string> appSettings, object user)
        {
            // This guard warns about a missing QR code rather than a missing order.
            if (feedbackInfo == null)
            {
                MessageBox.Show("Không có mã QR cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await XPrinter.PrintQRFeedback(printerSetting, feedbackInfo, appSettings, user);
        }
        // QR TÍCH ĐIỂM
        public async Task PrintQRLoyalty(PrinterSetting printerSetting, QRLoyaltyInfo loyaltyInfo, Dictionary<string, string> appSettings, object user)
        {
            // The loyalty QR reuses the missing-order warning text for a null loyalty payload.
            if (loyaltyInfo == null)
            {
                MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await XPrinter.PrintQRLoyalty(printerSetting, loyaltyInfo, appSettings, user);
        }
        // In báo cáo kết ca
        public async Task PrintEndShiftReport(PrinterSetting printerSetting, RestoShiftDetailsDto shiftDetails, Dictionary<string, string> appSettings, object user)
        {
            if (shiftDetails == null)
            {
                MessageBox.Show("Không có dữ liệu kết ca để in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (printerSetting == null || String.IsNullOrEmpty(printerSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            // The shift report is sent with a fixed true flag, and appSettings and user are not
            // forwarded.
            await XPrinter.PrintEndShiftReport(printerSetting, shiftDetails, true);
        }

        // Mở két tiền: dùng khi bấm nút "Mở két tiền"
        public async Task<bool> OpenCashDrawerOnlyAsync(PrinterSetting printerSetting, IEnumerable<AdditionPrinterSetting>? additionPrinterSettings)
        {
            try
            {
                // The main printer is used when it allows the drawer and its type is supported.
                // Its result is returned even if false, so additional printers are not tried after
                // a failed main attempt. A null printerSetting makes the condition false and falls
                // through to the additions.
                if (printerSetting?.allowOpenCashDrawer == true &&
                    !HelperForPrinter.NotSupportPrintForDesktopApp(printerSetting.printerType ?? PrinterType.XPRINTER))
                {
                    return await XPrinter.OpenCashDrawerAsync(printerSetting);
                }

                if (additionPrinterSettings != null)
                {
                    // Only the first addition that allows the drawer and has a supported type is
                    // used. Example: given A with the drawer off, B with the drawer on but an
                    // unsupported type, and C with the drawer on and a supported type, only C is
                    // opened. Null entries fail the ?. check and are skipped.
                    foreach (var addition in additionPrinterSettings)
                    {
                        if (addition?.allowOpenCashDrawer != true) continue;
                        var additionPrinter = addition.AsPrinterSetting();
                        if (HelperForPrinter.NotSupportPrintForDesktopApp(additionPrinter.printerType ?? PrinterType.XPRINTER))
                        {
                            continue;
                        }
                        return await XPrinter.OpenCashDrawerAsync(additionPrinter);
                    }
                }

                // False means no printer qualified; exceptions from any attempt are also turned
                // into false below.
                return false;
            }
            catch
            {
                return false;
            }
        }

        public async Task MarkOrderPrintedAsync(MerchantOrder merchantOrder)
        {
            // Without an order id there is no endpoint to call, so the method returns quietly.
            if (merchantOrder == null || string.IsNullOrEmpty(merchantOrder.orderId)) return;
            // Reads the current user and app settings from the shared global state, not from
            // arguments.
            var userState = GlobalCurrentUserState.Instance;
            bool isTurnOnPrintedCount = Helper.IsTurnOnPrintedCount(userState.User, userState.AppSetings);
            try
            {
                // A failure here or in either request is swallowed by the empty catch, leaving the
                // order's print fields unchanged.
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                // The C2 server is tried first. Any unsuccessful result, not only an exception,
                // triggers the retry on the base server with the same headers and empty body.
                var url = $"{AppConfig.ServerC2BaseUrl}/api/v1/orders/printed/{merchantOrder.orderId}";
                var result = await ApiClient.PostAsync<object, string>(url, new { }, headers);
                if (result.Success)
                {
                    // Local fields change only after a server accepted the mark, so a failed call
                    // leaves printStatus and printBillCount as they were.
                    UpdatePrintStatus(merchantOrder, isTurnOnPrintedCount);
                }
                else
                {
                    url = $"{AppConfig.ServerBaseUrl}/api/v1/orders/printed/{merchantOrder.orderId}";
                    result = await ApiClient.PostAsync<object, string>(url, new { }, headers);
                    if (result.Success)
                    {
                        UpdatePrintStatus(merchantOrder, isTurnOnPrintedCount);
                    }
                }
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Same two-server flow as MarkOrderPrintedAsync, for the kitchen ticket. Returns true when
        /// one of the servers accepted the mark; the order's printKitchenStatus changes only then.
        /// </summary>
        public async Task<bool> MarkOrderKitchenPrintedAsync(MerchantOrder merchantOrder)
        {
            if (merchantOrder == null || string.IsNullOrEmpty(merchantOrder.orderId)) return false;
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                // An unsuccessful C2 result falls back to the base server. An exception from the
                // token or either post skips the rest and returns false, with printKitchenStatus
                // untouched.
                var result = await ApiClient.PostAsync<object, string>($"{AppConfig.ServerC2BaseUrl}/api/v1/orders/printed_kitchen/{merchantOrder.orderId}", new { }, headers);
                if (!result.Success)
                {
                    result = await ApiClient.PostAsync<object, string>($"{AppConfig.ServerBaseUrl}/api/v1/orders/printed_kitchen/{merchantOrder.orderId}", new { }, headers);
                }
                if (result.Success)
                {
                    merchantOrder.printKitchenStatus = PrintStatus.DA_IN;
                }
                return result.Success;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Counts restart at 1 when not positive. Example: a count of 0 or -1 becomes 1, while a
        /// count of 2 becomes 3.
        /// </summary>
        private static void UpdatePrintStatus(MerchantOrder merchantOrder, bool isTurnOnPrintedCount)
        {
            // Updates only the in-memory order the caller holds; nothing is saved here.
            merchantOrder.printStatus = PrintStatus.DA_IN;
            merchantOrder.printBillCount = merchantOrder.printBillCount > 0 ? merchantOrder.printBillCount + 1 : 1;
        }
    }
}
