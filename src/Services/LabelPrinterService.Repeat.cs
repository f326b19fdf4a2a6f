/*
 * Checks label-printing requests before handing them to the printer code, and records on the
 * server that an order's labels were printed. PrintTestPage and PrintLabel reject a missing
 * setting or IP, and PrintLabel also rejects a null order. Both then map the configured label type
 * through MapPrinterType for the support check and pass valid requests to XPrinterLabel; a failed
 * check shows a warning and returns early. MarkOrderLabelPrintedAsync posts to one server, falls
 * back to a second, and updates the order in memory only after a success.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Ralvelia.Models.Enum;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net;
using Ralvelia.Config;
using Ralvelia.Models;
using Ralvelia.Utils;

namespace Ralvelia.Services
{
    /// <summary>
    /// Service implementation for label printing operations
    /// </summary>
    public class LabelPrinterService : ILabelPrinterService
    {
        /// <summary>
        /// Used only by MarkOrderLabelPrintedAsync, to fetch the bearer token for the printed-label
        /// posts.
        /// </summary>
        private readonly IAuthService _authService;

        public LabelPrinterService(IAuthService authService)
        {
            _authService = authService;
        }

        public async Task PrintTestPage(PrinterLabelSetting printerLabelSetting)
        {
            // A null setting or an empty IP stops here, before the type check, so MapPrinterType
            // is never reached with a null setting.
            if (printerLabelSetting == null || string.IsNullOrEmpty(printerLabelSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in tem nhãn trước.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (HelperForPrinter.NotSupportPrintForDesktopApp(MapPrinterType(printerLabelSetting.printerLabelTypeEnum)))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này. Chỉ hỗ trợ: XPrinter (Wifi/LAN), XPrinter (Bluetooth), XPrinter (USB).", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            await XPrinterLabel.PrintTestPage(printerLabelSetting);
        }

        public async Task<MerchantOrder> PrintLabel(PrinterLabelSetting printerLabelSetting, MerchantOrder merchantOrder, Dictionary<string, string> appSettings, object user, int? labelNumberToPrint = null, List<RestoDishConfigurationDto> restoDishConfigurations = null, bool isPrintOnlyChangeDish = false)
        {
            if (printerLabelSetting == null || string.IsNullOrEmpty(printerLabelSetting.ip))
            {
                MessageBox.Show("Bạn hãy cài đặt máy in tem trước.", "Thông báo",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                // This guard and the next two all return the order that was passed in, untouched;
                // only the XPrinterLabel call can return a different result.
                return merchantOrder;
            }

            if (merchantOrder == null)
            {
                MessageBox.Show("Không có đơn hàng cần in.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
                return merchantOrder;
            }

            if (HelperForPrinter.NotSupportPrintForDesktopApp(MapPrinterType(printerLabelSetting.printerLabelTypeEnum)))
            {
                MessageBox.Show("Thiết bị hiện tại không hỗ trợ loại máy in này.", "Thông báo", MessageBoxButton.OK, MessageBoxImage.Warning);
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
            // Without an order id there is no URL to post to, so nothing is sent and the order
            // stays as it is.
            if (merchantOrder == null || string.IsNullOrEmpty(merchantOrder.orderId))
            {
                return;
            }

            // An exception from the token lookup or from either post is caught here, and the
            // method returns without a change to the order.
            try
            {
                var token = await _authService.GetTokenAsync();
                var headers = new Dictionary<string, string>
                {
                    { "Authorization", $"Bearer {token}" }
                };

                // The C2 server is tried first; a failed response leads to the same route on
                // ServerBaseUrl with the same headers and body.
                var server2Url = $"{AppConfig.ServerC2BaseUrl}/api/v1/orders/printed_label_V2/{merchantOrder.orderId}";
                var response = await ApiClient.PostAsync<object, string>(
                    server2Url,
                    new { isLastLabelToPrint = isLastLabelToPrint },
                    headers);

                // The order in memory changes only after a server accepts the post, so if both
                // servers fail, its status and count stay as they were.
                if (response.Success)
                {
                    UpdatePrintLabelStatus(merchantOrder, isLastLabelToPrint);
                    return;
                }

                var server1Url = $"{AppConfig.ServerBaseUrl}/api/v1/orders/printed_label_V2/{merchantOrder.orderId}";
                response = await ApiClient.PostAsync<object, string>(
                    server1Url,
                    new { isLastLabelToPrint = isLastLabelToPrint },
                    headers);

                if (response.Success)
                {
                    UpdatePrintLabelStatus(merchantOrder, isLastLabelToPrint);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Sets the status to DA_IN on every successful post, but bumps printLabelCount only for
        /// the last label: a count of 2 becomes 3, while 0 or any value not above zero becomes 1.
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
        /// Only the Bluetooth and USB label types have their own arm; null and every other value
        /// fall through to XPRINTER.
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
