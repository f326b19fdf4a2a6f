/*
 * Options for one print: dish configurations, display flags, an electronic invoice configuration
 * and optional cash tendered and change amounts.
 */
using Ralvelia.Models.Enum;
using Ralvelia.Models.Enum.Converter;
using Ralvelia.Utils.JsonConverters;
using System.Collections.Generic;
using System.Text.Json.Serialization;
namespace Ralvelia.Models;

public class PrinterOption
{
    public List<RestoDishConfigurationDto> restoDishConfigurations { get; set; } = [];
    public bool isHidePhoneNumber { get; set; }
    public bool isPrintOnlyChangeDish { get; set; }
    public bool allowToPrintMultipleBillAtOnce { get; set; }
    
    public RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDto { get; set; }
    /// <summary>
    /// Both this and the invoice configuration above can be null, while the dish list starts empty.
    /// </summary>
    public CashPaymentPrintInfo? cashPaymentPrintInfo { get; set; }
}

public class CashPaymentPrintInfo
{
    public decimal customerGivingAmount { get; set; }
    
    public decimal exchangeAfterGivingAmount { get; set; }
}
