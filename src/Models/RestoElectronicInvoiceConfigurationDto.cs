/*
 * Holds electronic invoice settings: mode, provider, tax code and default unit as strings, an
 * optional VAT rate, flags for item-line discounts and two decimal digits, and an extra tax amount
 * shown on the bill.
 */
namespace Ralvelia.Models
{
    public class RestoElectronicInvoiceConfigurationDto
    {
        public string electronicInvoiceMode { get; set; } = string.Empty;
        public string electronicInvoiceProvider { get; set; } = string.Empty;
        public string restoTaxCode { get; set; } = string.Empty;
        public string defaultUnit { get; set; } = string.Empty;
        public double? vatRate { get; set; }
        public bool? allowDiscountInItemLine { get; set; }
        public bool? allowDecimalTwoDigits { get; set; }
        public double? additionalTaxAmountShownOnBill { get; set; }
    }
}
