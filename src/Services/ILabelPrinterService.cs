/*
 * Label printing contract: print a test page from a setting, print an order's labels, and mark an
 * order's labels as printed.
 */
using Ralvelia.Models;

namespace Ralvelia.Services;

public interface ILabelPrinterService
{
    Task PrintTestPage(PrinterLabelSetting printerLabelSetting);

    /// <summary>
    /// Returns a MerchantOrder; user is typed as object, and the label number, dish configurations
    /// and change-only flag are optional.
    /// </summary>
    Task<MerchantOrder> PrintLabel(
        PrinterLabelSetting printerLabelSetting,
        MerchantOrder merchantOrder,
        Dictionary<string, string> appSettings,
        object user,
        int? labelNumberToPrint = null,
        List<RestoDishConfigurationDto>? restoDishConfigurations = null,
        bool isPrintOnlyChangeDish = false);

    Task MarkOrderLabelPrintedAsync(MerchantOrder merchantOrder, bool isLastLabelToPrint = true);
}
