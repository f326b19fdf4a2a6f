/*
 * Immutable records that pair display labels with printer types, printer widths, and USB printer
 * names marked as selectable or not.
 */
using Ralvelia.Models.Enum;

namespace Ralvelia.ViewModels.DrawerViewModels;

public record PrinterTypeItem(string Label, PrinterType Value);

public record PrinterWidthItem(string Label, int Value);

public record UsbPrinterDisplayItem(string Name, bool IsSelectable);
