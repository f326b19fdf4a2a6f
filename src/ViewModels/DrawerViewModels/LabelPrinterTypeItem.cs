/*
 * Immutable record pairing a display label with a PrinterLabelType value.
 */
using Ralvelia.Models.Enum;

namespace Ralvelia.ViewModels.DrawerViewModels;

public record LabelPrinterTypeItem(
  string Label,
  PrinterLabelType Value
);
