/*
 * Printer models and connection kinds for label and receipt printers, serialized by
 * System.Text.Json as member-name strings.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Enum
{
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PrinterLabelType
    {
        ETHERNET_XPRINTER = 0,
        BLUETOOTH_XPRINTER = 1,
        USB_XPRINTER = 2,
        OTHER_PRINTER = 3
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum PrinterType
    {
        EPSON_PRINTER = 0,
        XPRINTER = 1,
        BLUETOOH_PRINTER = 2,
        BLUETOOH_EPSON = 3,
        POS_BUILT_IN_PRINTER = 4,
        A4_PRINTER = 5,
        /// <summary>
        /// USB_XPRINTER is 6 here but 2 in PrinterLabelType, so casting an integer between the two
        /// enums lands on different members.
        /// </summary>
        USB_XPRINTER = 6,
        POS_IMIN_BUILT_IN_PRINTER = 7,
        POS_LCPRINTER_BUILT_IN_PRINTER = 8,
        BLE_BIXOLON_ANATEK = 9,
        BLE_AIVALAB_ANATEK = 10
    }
}
