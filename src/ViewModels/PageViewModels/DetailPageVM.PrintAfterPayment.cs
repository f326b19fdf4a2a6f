/*
 * After a payment in the detail popup, decides which printers should print the bill and prints it
 * through RunPrintOrderCoreAsync. It reads printer and VietQR settings from the shared
 * GlobalCurrentUserState. Before printing, it writes the chosen QR code into the order so the bill
 * carries it.
 */
using Ralvelia.State;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class DetailPageVM : ObservableObject
    {
        /// <summary>Popup Chi Tiết (WPF): sau thanh toán — in hoá đơn tại hàng.</summary>
        public async Task RunPrintAfterDetailPaymentAsync()
        {
            if (_printerService == null || MerchantOrderObj == null)
                return;

            var s = GlobalCurrentUserState.Instance;
            var main = s.PrinterSetting;
            // The main printer counts only when it has an IP and its after-payment flag is true.
            bool printBill = !string.IsNullOrEmpty(main?.ip) && main?.printBillAfterDetailPayment == true;
            var additions = s.AdditionPrinterSettings?
                .Where(x => x.printBillAfterDetailPayment == true && !string.IsNullOrEmpty(x.ip))
                .ToList();

            // Returns early when neither the main printer nor any additional printer would print.
            if (!printBill && (additions == null || additions.Count == 0))
                return;

            // Precedence: restoPaymentQrCode, then PaymentVietQrCode, then the order's existing
            // vietQRCode.
            string qrCode = !string.IsNullOrWhiteSpace(MerchantOrderObj.restoPaymentQrCode)
                ? MerchantOrderObj.restoPaymentQrCode
                : !string.IsNullOrWhiteSpace(PaymentVietQrCode)
                    ? PaymentVietQrCode
                    : !string.IsNullOrWhiteSpace(MerchantOrderObj.vietQRCode)
                        ? MerchantOrderObj.vietQRCode
                        : string.Empty;

            if (!string.IsNullOrWhiteSpace(qrCode))
            {
                MerchantOrderObj.vietQRCode = qrCode;
                // Account details are filled only when the code came from PaymentVietQrCode, and
                // only into empty fields, so existing values are kept.
                if (string.IsNullOrWhiteSpace(MerchantOrderObj.restoPaymentQrCode) &&
                    !string.IsNullOrWhiteSpace(PaymentVietQrCode) &&
                    s.VietQrConfiguration != null)
                {
                    var config = s.VietQrConfiguration;
                    if (string.IsNullOrWhiteSpace(MerchantOrderObj.vietQRAccountName))
                        MerchantOrderObj.vietQRAccountName = config.accountName;
                    if (string.IsNullOrWhiteSpace(MerchantOrderObj.vietQRBankName))
                        MerchantOrderObj.vietQRBankName = config.bankName;
                    if (string.IsNullOrWhiteSpace(MerchantOrderObj.vietQRAccountNo))
                        MerchantOrderObj.vietQRAccountNo = config.accountNo;
                }
            }

            // An empty list of additional printers is passed as null.
            await RunPrintOrderCoreAsync(printBill, additions?.Count > 0 ? additions : null);
        }
    }
}
