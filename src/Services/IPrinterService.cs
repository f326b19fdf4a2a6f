/*
 * Declares the printing contract. Each print method takes the printer settings, the app settings
 * dictionary and a user typed as dynamic, so members of user are resolved only at run time and a
 * missing member fails then rather than at compile time. PrintOrder and PrintCanceled also take a
 * PrinterOption and return a nullable MerchantOrder. The QR, test page and end-of-shift prints
 * return a plain Task. The remaining members record printed state or open the cash drawer.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface IPrinterService
{
    Task PrintTestPage(
        PrinterSetting printerSetting,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task<MerchantOrder?> PrintOrder(
        PrinterSetting printerSetting,
        MerchantOrder merchantOrder,
        PrinterOption printerOption,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task<MerchantOrder?> PrintCanceled(
        PrinterSetting printerSetting,
        MerchantOrder merchantOrder,
        PrinterOption printerOption,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task PrintQRCode(
        PrinterSetting printerSetting,
        QRReceiptInfo receiptInfo,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task PrintQRTableServiceCode(
        PrinterSetting printerSetting,
        QRTableServiceInfo tableServiceInfo,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task PrintQRFeedback(
        PrinterSetting printerSetting,
        QRFeedbackInfo feedbackInfo,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task PrintQRLoyalty(
        PrinterSetting printerSetting,
        QRLoyaltyInfo loyaltyInfo,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task PrintEndShiftReport(
        PrinterSetting printerSetting,
        RestoShiftDetailsDto shiftDetails,
        Dictionary<string, string> appSettings,
        dynamic user
    );

    Task MarkOrderPrintedAsync(MerchantOrder merchantOrder);

    /// <summary>
    /// Records that the kitchen ticket of the order was printed; true when a server accepted it.
    /// </summary>
    Task<bool> MarkOrderKitchenPrintedAsync(MerchantOrder merchantOrder);

    /// <summary>
    /// Takes the main printer setting together with a sequence of additional printer settings, and
    /// returns a bool.
    /// </summary>
    Task<bool> OpenCashDrawerOnlyAsync(PrinterSetting printerSetting, IEnumerable<AdditionPrinterSetting> additionPrinterSettings);
}
