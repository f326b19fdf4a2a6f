/*
 * Holds a dish's print settings by name: whether bills and labels print, plus nullable lists of
 * printer setting ids and addition printer setting ids for each.
 */
using System.Collections.Generic;

namespace Ralvelia.Models
{
    public class RestoDishConfigurationDto
    {
        public string dishName { get; set; } = string.Empty;
        public bool allowPrintBill { get; set; }
        public bool allowPrintLabel { get; set; }

        public List<int>? printerSettingIds { get; set; }
        public List<int>? additionPrinterSettingIds { get; set; }
        public List<int>? printerLabelSettingIds { get; set; }
        public List<int>? additionPrinterLabelSettingIds { get; set; }
    }
}
