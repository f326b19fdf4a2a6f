/*
 * Two records pair a display label with a printer label type or label dimensions.
 */
using Ralvelia.Models.Enum;

namespace Ralvelia.ViewModels.DrawerViewModels;

public record LabelPrinterTypeItem(string Label, PrinterLabelType Value);

public record LabelDimensionItem(string Label,string Value, int Width, int Height);
