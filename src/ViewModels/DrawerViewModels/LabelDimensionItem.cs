/*
 * Immutable record pairing a display label and value with integer width and height.
 */
namespace Ralvelia.ViewModels.DrawerViewModels;

public record LabelDimensionItem(
  string Label,
  string Value,
  int Width,
  int Height
);
