/*
 * Holds the settings of extra receipt printers and label printers, each of which can be tied to a
 * numbered connector, and converts them into the main PrinterSetting and PrinterLabelSetting
 * shapes. Every field on the addition types is nullable, so a partly filled record can be held.
 * AsPrinterSetting and AsPrinterLabelSetting then fill the gaps: strings become empty text, most
 * flags become false and sizes take AppConfig defaults, while some fields are passed on still
 * nullable. Neither converter copies name or connectorIdx, so those stay on the addition types
 * only.
 */
using Ralvelia.Config;
using Ralvelia.Models.Enum;
using Ralvelia.Utils;

namespace Ralvelia.Models
{
    /// <summary>
    /// Pairs a connector slot's id, label and name with the receipt printer setting bound to it,
    /// which may be absent.
    /// </summary>
    public class AdditionPrinterConnector
    {
        public int connectorId { get; set; }
        public string connectorLabel { get; set; } = string.Empty;
        public string connectorName { get; set; } = string.Empty;
        public AdditionPrinterSetting? additionPrinterSetting { get; set; }
    }

    /// <summary>
    /// Same shape as AdditionPrinterConnector, but the bound setting is an optional label printer
    /// setting.
    /// </summary>
    public class AdditionPrinterLabelConnector
    {
        public int connectorId { get; set; }
        public string connectorLabel { get; set; } = string.Empty;
        public string connectorName { get; set; } = string.Empty;
        public AdditionPrinterLabelSetting? additionPrinterLabelSetting { get; set; }
    }

    /// <summary>
    /// Label printer configuration as stored, with every field nullable; call AsPrinterLabelSetting
    /// to get a filled-in PrinterLabelSetting.
    /// </summary>
    public class AdditionPrinterLabelSetting
    {
        public int? id { get; set; }
        public int? userid { get; set; }
        public string? ip { get; set; }
        public string? port { get; set; }
        public string? printerLabelType { get; set; }
        /// <summary>
        /// Takes precedence over printerLabelType during conversion; the string is parsed only when
        /// this is null, and a null string is parsed as empty text.
        /// </summary>
        public PrinterLabelType? printerLabelTypeEnum { get; set; }
        public bool? autoPrint { get; set; }
        public bool? autoPrintResto { get; set; }
        public bool? hidePriceWhenPrint { get; set; }
        public int? printerWidthMM { get; set; }
        public int? printerHeightMM { get; set; }
        public int? spaceLeft { get; set; }
        public int? spaceTop { get; set; }
        public bool? reversePaper { get; set; }
        public int? maxCharsPerLine { get; set; }
        public bool? showPhoneOnLabel { get; set; }
        public int? maxLinesPerLabel { get; set; }
        public int? waitTimeBeforeClosed { get; set; }
        public int? waitTimeEachLabel { get; set; }
        public bool? retryIfFailed { get; set; }
        public string? labelSize { get; set; }

        public string? name { get; set; }
        public int? connectorIdx { get; set; }


        /// <summary>
        /// Builds a new PrinterLabelSetting on each call. Null ip, port and type text become empty
        /// strings, null flags become false, and a null width, height or margin takes the AppConfig
        /// label default. For example, printerWidthMM null with spaceLeft 3 yields the default
        /// width and a left space of 3. The fields from maxCharsPerLine onward get no default and
        /// are passed on as they are, nulls included.
        /// </summary>
        public PrinterLabelSetting AsPrinterLabelSetting()
        {
            return new PrinterLabelSetting
            {
                id = id,
                userid = userid,
                ip = ip ?? string.Empty,
                port = port ?? string.Empty,
                printerLabelType = printerLabelType ?? string.Empty,
                printerLabelTypeEnum = printerLabelTypeEnum ?? Helper.GetEnumValueFromString<PrinterLabelType>(printerLabelType ?? string.Empty),
                autoPrint = autoPrint ?? false,
                autoPrintResto = autoPrintResto ?? false,
                hidePriceWhenPrint = hidePriceWhenPrint ?? false,
                printerWidthMM = printerWidthMM ?? AppConfig.default_printer_label_width,
                printerHeightMM = printerHeightMM ?? AppConfig.default_printer_label_height,
                spaceLeft = spaceLeft ?? AppConfig.default_printer_label_space_left,
                spaceTop = spaceTop ?? AppConfig.default_printer_label_space_top,
                reversePaper = reversePaper ?? false,
                maxCharsPerLine = maxCharsPerLine,
                showPhoneOnLabel = showPhoneOnLabel,
                maxLinesPerLabel = maxLinesPerLabel,
                waitTimeBeforeClosed = waitTimeBeforeClosed,
                waitTimeEachLabel = waitTimeEachLabel,
                retryIfFailed = retryIfFailed,
                labelSize = labelSize
            };
        }
    }

    /// <summary>
    /// Receipt printer configuration as stored, with every field nullable; AsPrinterSetting turns
    /// it into a PrinterSetting with defaults.
    /// </summary>
    public class AdditionPrinterSetting
    {
        public int? id { get; set; }
        public int? userid { get; set; }
        public string? ip { get; set; }
        public string? port { get; set; }
        /// <summary>
        /// Kept as text with no enum field beside it, so AsPrinterSetting always parses this string
        /// to get the printer type, using empty text when it is null.
        /// </summary>
        public string? printerType { get; set; }
        public bool? autoPrint { get; set; }
        public bool? autoPrintResto { get; set; }
        public bool? autoPrintKitchenBill { get; set; }
        public bool? autoPrintKitchenBillResto { get; set; }
        public bool? hidePriceWhenPrint { get; set; }
        public bool? hidePriceWhenPrintResto { get; set; }
        public bool? hideHeaderWhenPrint { get; set; }
        public bool? hideDiscountInfoWhenPrint { get; set; }
        public string? billHeader { get; set; }
        public string? billFooter { get; set; }
        public int? printerWidthMM { get; set; }
        public int? numberPrintedBills { get; set; }
        public bool? allowPrintOrderIdFooter { get; set; }
        public bool? allowPrintBillWithAccent { get; set; }
        public bool? allowPrintingTimeAsOrderTime { get; set; }
        public int? receiptImageWidth { get; set; }
        public int? waitTimeBetweenBills { get; set; }
        public int? waitTimeBeforeClosed { get; set; }
        public bool? retryIfFailed { get; set; }
        public bool? allowOpenCashDrawer { get; set; }
        public bool? printCancelBillFoodApp { get; set; }
        public bool? printCancelBillWebOrder { get; set; }
        public bool? printBillAfterDetailPayment { get; set; }
        public bool? allowPrintReviewQrCode { get; set; }
        public bool? allowPrintLoyaltyQrCode { get; set; }
        public bool? disallowPrintPaymentQrCode { get; set; }
        public bool? disallowPrintInvoiceQrCode { get; set; }

        public string? name { get; set; }
        public int? connectorIdx { get; set; }

        /// <summary>
        /// Builds a new PrinterSetting on each call. Null text becomes an empty string, most null
        /// flags become false, a null width takes AppConfig.default_printer_width and a null
        /// numberPrintedBills becomes 1, so a record with only an ip set prints one copy. The image
        /// width, the wait times, and the cash drawer, cancel-bill, after-payment and QR flags get
        /// no default and are passed on as they are. Unlike the label conversion, retryIfFailed
        /// falls back to false here.
        /// </summary>
        public PrinterSetting AsPrinterSetting()
        {
            return new PrinterSetting
            {
                id = id,
                userid = userid,
                ip = ip ?? string.Empty,
                port = port ?? string.Empty,
                printerType = Helper.GetEnumValueFromString<PrinterType>(printerType ?? string.Empty),
                autoPrint = autoPrint ?? false,
                autoPrintResto = autoPrintResto ?? false,
                autoPrintKitchenBill = autoPrintKitchenBill ?? false,
                autoPrintKitchenBillResto = autoPrintKitchenBillResto ?? false,
                hidePriceWhenPrint = hidePriceWhenPrint ?? false,
                hidePriceWhenPrintResto = hidePriceWhenPrintResto ?? false,
                hideHeaderWhenPrint = hideHeaderWhenPrint ?? false,
                hideDiscountInfoWhenPrint = hideDiscountInfoWhenPrint ?? false,
                billHeader = billHeader ?? string.Empty,
                billFooter = billFooter ?? string.Empty,
                printerWidthMM = printerWidthMM ?? AppConfig.default_printer_width,
                numberPrintedBills = numberPrintedBills ?? 1,
                allowPrintOrderIdFooter = allowPrintOrderIdFooter ?? false,
                allowPrintBillWithAccent = allowPrintBillWithAccent ?? false,
                allowPrintingTimeAsOrderTime = allowPrintingTimeAsOrderTime ?? false,
                receiptImageWidth = receiptImageWidth,
                waitTimeBetweenBills = waitTimeBetweenBills,
                waitTimeBeforeClosed = waitTimeBeforeClosed,
                retryIfFailed = retryIfFailed ?? false,
                allowOpenCashDrawer = allowOpenCashDrawer,
                printCancelBillFoodApp = printCancelBillFoodApp,
                printCancelBillWebOrder = printCancelBillWebOrder,
                printBillAfterDetailPayment = printBillAfterDetailPayment,
                allowPrintReviewQrCode = allowPrintReviewQrCode,
                allowPrintLoyaltyQrCode = allowPrintLoyaltyQrCode,
                disallowPrintPaymentQrCode = disallowPrintPaymentQrCode,
                disallowPrintInvoiceQrCode = disallowPrintInvoiceQrCode
            };
        }
    }
}
