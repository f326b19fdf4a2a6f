/*
 * Settings for one receipt printer: address, printer type, auto-print and hide flags, width, copy
 * count, waits, retry, cash drawer, cancel-bill printing, header and footer text, and QR switches.
 */
using Ralvelia.Models.Enum;
using Ralvelia.Models.Enum.Converter;
using Ralvelia.Utils.JsonConverters;
using System.Text.Json.Serialization;
namespace Ralvelia.Models;
public class PrinterSetting
{
    public int? id { get; set; }
    
    public int? userid { get; set; }

    public string ip { get; set; } = string.Empty;

    public string port { get; set; } = string.Empty;

    public PrinterType? printerType { get; set; }
    
    /// <summary>
    /// Every flag and number is nullable, so null means unset and must not be read as false or 0;
    /// only the string members start as empty strings.
    /// </summary>
    public bool? autoPrint { get; set; }
    
    /// <summary>
    /// Flags ending in Resto are separate properties from the unsuffixed ones, and nothing here
    /// makes one fall back to the other.
    /// </summary>
    public bool? autoPrintResto { get; set; }
    
    public bool? autoPrintKitchenBill { get; set; }
    
    public bool? autoPrintKitchenBillResto { get; set; }
    
    public bool? hidePriceWhenPrint { get; set; }
    
    public bool? hidePriceWhenPrintResto { get; set; }
    
    public bool? hideHeaderWhenPrint { get; set; }
    
    public bool? hideDiscountInfoWhenPrint { get; set; }
    
    public int? printerWidthMM { get; set; }
    
    public int? numberPrintedBills { get; set; }
    
    public int? waitTimeBetweenBills { get; set; }
    
    public int? waitTimeBeforeClosed { get; set; }

    public bool? retryIfFailed { get; set; }
    
    public bool? allowOpenCashDrawer { get; set; }
    
    public bool? printCancelBillFoodApp { get; set; }
    
    public bool? printCancelBillWebOrder { get; set; }
    
    public bool? allowPrintOrderIdFooter { get; set; }
    
    public bool? printBillAfterDetailPayment { get; set; }
    
    public string billHeader { get; set; } = string.Empty;
    
    public string billFooter { get; set; } = string.Empty;
    public bool? allowPrintBillWithAccent { get; set; }
    public bool? allowPrintingTimeAsOrderTime { get; set; }

    public bool? allowPrintReviewQrCode { get; set; }
    public bool? allowPrintLoyaltyQrCode { get; set; }
    public bool? disallowPrintPaymentQrCode { get; set; }
    public bool? disallowPrintInvoiceQrCode { get; set; }
    public int? receiptImageWidth { get; set; }
}
