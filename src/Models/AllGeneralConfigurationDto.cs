/*
 * Bundles the general configuration groups into one object: the main printer and label settings,
 * the addition printer lists, dish configurations, connectors, app settings, VietQR data and
 * e-invoice data.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text.Json.Serialization;
using Ralvelia.Models;
using Newtonsoft.Json;

namespace Ralvelia.Models
{
    /// <summary>
    /// No property has an initializer, so any group that is not set stays null after construction;
    /// haveAdminPinCode is a plain bool and starts as false.
    /// </summary>
    public class AllGeneralConfigurationDto
    {
        public PrinterSetting printerSetting { get; set; }
        public PrinterLabelSetting printerLabelSetting { get; set; }
        public MerchantRequestAccessGranted merchantRequestAccessGranted { get; set; }
        public List<AdditionPrinterSetting> additionPrinterSettings { get; set; }
        public List<AdditionPrinterLabelSetting> additionPrinterLabelSettings { get; set; }
        public List<RestoDishConfigurationDto> restoDishConfigurations { get; set; }

        /// <summary>
        /// Kết nối máy in SPF (3 cổng).
        /// </summary>
        public ObservableCollection<MerchantConnector> spfConnectors { get; set; }

        // Setting chung
        public Dictionary<string, string> appSettings { get; set; }

        // Thông tin thanh toán VietQR
        public VietQrConfigurationDTO vietQrConfiguration { get; set; }

        public RestoElectronicInvoiceConfigurationDto restoElectronicInvoiceConfigurationDto { get; set; }
        public bool haveAdminPinCode { get; set; }
    }
}
