/*
 * Turns a bound color string into a frozen SolidColorBrush, using one fixed color when the value
 * is null or unparseable, and an optional opacity read from the converter parameter.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    public sealed class CrmHexToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            Color color;
            try
            {
                var hex = value?.ToString() ?? "#676B84";
                color = (Color)ColorConverter.ConvertFromString(hex)!;
            }
            catch (FormatException)
            {
                // Same color as the null-value default, so missing and malformed strings render
                // alike.
                color = Color.FromRgb(0x67, 0x6B, 0x84);
            }

            var brush = new SolidColorBrush(color);
            if (parameter != null
                && double.TryParse(parameter.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var opacity))
            {
                brush.Opacity = opacity;
            }

            // Opacity is set first because a frozen brush rejects further changes.
            brush.Freeze();
            return brush;
        }

        public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
            => throw new NotSupportedException();
    }
}
