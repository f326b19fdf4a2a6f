/*
 * Validates label-print calls and reports printed labels to the backend for a merchant order. Both
 * print methods first check that a printer setting with an IP exists. PrintLabel then also
 * requires an order. Each method converts the label type with MapPrinterType, asks
 * HelperForPrinter whether the desktop app supports it, and then delegates to XPrinterLabel.
 * MarkOrderLabelPrintedAsync sends one payload to the C2 server and then, if needed, to
 * ServerBaseUrl, and on the first success applies UpdatePrintLabelStatus to the order object the
 * caller holds.
 */
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.Utils;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;

namespace Ralvelia.Services
{
    public class LabelPrinterService : ILabelPrinterService
    {
        /// <summary>
        /// Holds the token source for the printed-label posts; the print methods do not use it.
        /// </summary>
        private readonly IAuthService _authService;

        public LabelPrinterService(IAuthService authService)
        {
            _authService = authService;
        }

        public async Task PrintTestPage(PrinterLabelSetting printerLabelSetting)
        {
            // This check runs first, so the type mapping below always sees a non-null setting.
            if (printerLabelSetting == null || string.IsNullOrEmpty(printerLabelSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in tem nhãn trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A null printerLabelTypeEnum maps to XPRINTER here, so an unset type is judged as
            // that printer.
            var printerType = MapPrinterType(printerLabelSetting.printerLabelTypeEnum);
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerType))
            {
                MessageBox.Show(
                    "Thiết bị hiện tại không hỗ trợ loại máy in này. Chỉ hỗ trợ: XPrinter (Wifi/LAN), XPrinter (Bluetooth), XPrinter (USB).",
                    "Thông báo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            await XPrinterLabel.PrintTestPage(printerLabelSetting);
        }

        public async Task<MerchantOrder> PrintLabel(
            PrinterLabelSetting printerLabelSetting,
            MerchantOrder merchantOrder,
            Dictionary<string, string> appSettings,
            object user,
            int? labelNumberToPrint = null,
            List<RestoDishConfigurationDto> restoDishConfigurations = null,
            bool isPrintOnlyChangeDish = false)
        {
            if (printerLabelSetting == null || string.IsNullOrEmpty(printerLabelSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in tem trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                // Every failed guard hands back the caller's order unchanged; only a completed
                // XPrinterLabel.Print supplies a different result.
                return merchantOrder;
            }

            if (merchantOrder == null)
            {
                MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return merchantOrder;
            }

            var printerType = MapPrinterType(printerLabelSetting.printerLabelTypeEnum);
            if (HelperForPrinter.NotSupportPrintForDesktopApp(printerType))
            {
                MessageBox.Show(
                    "Thiết bị hiện tại không hỗ trợ loại máy in này.",
                    "Thông báo",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return merchantOrder;
            }

            return await XPrinterLabel.Print(
                printerLabelSetting,
                merchantOrder,
                appSettings,
                user,
                labelNumberToPrint,
                restoDishConfigurations,
                isPrintOnlyChangeDish);
        }

        public async Task MarkOrderLabelPrintedAsync(MerchantOrder merchantOrder, bool isLastLabelToPrint = true)
        {
            // A null order or an empty orderId returns at once, with no token request and no
            // network call.
            if (merchantOrder == null || string.IsNullOrEmpty(merchantOrder.orderId))
            {
                return;
            }

            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string> { { "Authorization", $"Bearer {token}" } };
                // Serializes with a single property named isLastLabelToPrint, and the same object
                // is sent to both servers.
                var payload = new { isLastLabelToPrint };

                var c2Response = await ApiClient.PostAsync<object, string>(
                    AppConfig.ServerC2BaseUrl + "/api/v1/orders/printed_label_V2/" + merchantOrder.orderId,
                    payload,
                    headers);

                // A success on C2 updates the order and returns, so the second server is contacted
                // only after a failed C2 response.
                if (c2Response.Success)
                {
                    UpdatePrintLabelStatus(merchantOrder, isLastLabelToPrint);
                    return;
                }

                // Fallback sang server cũ nếu c2 lỗi
                var oldResponse = await ApiClient.PostAsync<object, string>(
                    AppConfig.ServerBaseUrl + "/api/v1/orders/printed_label_V2/" + merchantOrder.orderId,
                    payload,
                    headers);

                // If this post also fails, the order keeps its previous status and count.
                if (oldResponse.Success)
                {
                    UpdatePrintLabelStatus(merchantOrder, isLastLabelToPrint);
                }
            }
            catch
            {
                // Không để lỗi mạng chặn flow in
            }
        }

        /// <summary>
        /// The status becomes DA_IN for any accepted post. The count grows only when
        /// isLastLabelToPrint is true: 4 becomes 5, and 0 or below becomes 1.
        /// </summary>
        private static void UpdatePrintLabelStatus(MerchantOrder merchantOrder, bool isLastLabelToPrint)
        {
            merchantOrder.printLabelStatus = PrintStatus.DA_IN;
            if (isLastLabelToPrint)
            {
                merchantOrder.printLabelCount = merchantOrder.printLabelCount > 0
                    ? merchantOrder.printLabelCount + 1
                    : 1;
            }
        }

        /// <summary>
        /// Bluetooth and USB label types get their own printer types; null and all other values map
        /// to XPRINTER.
        /// </summary>
        private static PrinterType MapPrinterType(PrinterLabelType? labelType)
        {
            return labelType switch
            {
                PrinterLabelType.BLUETOOTH_XPRINTER => PrinterType.BLUETOOH_PRINTER,
                PrinterLabelType.USB_XPRINTER => PrinterType.USB_XPRINTER,
                _ => PrinterType.XPRINTER,
            };
        }
    }
}
