/*
 * Turns a width into a scale factor proportional to a base width. The factor is capped at 1 and
 * floored at a minimum.
 */
using System.Globalization;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    // Tỷ lệ scale dựa trên width so với base. Parameter format: "baseWidth|minScale", vd "750|0.68".
    public class WidthToScaleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-double and non-positive widths give a scale of 1.
            if (value is not double width || width <= 0)
                return 1.0;

            double baseWidth = 750;
            double minScale = 0.68;

            if (parameter is string p)
            {
                var parts = p.Split('|');
                // Parameter parts outside their range are ignored: the base must be positive and
                // the minimum must be above 0 and at most 1.
                if (parts.Length > 0 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var b) && b > 0)
                    baseWidth = b;
                if (parts.Length > 1 && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var m) && m > 0 && m <= 1)
                    minScale = m;
            }

            // With the defaults of 750 and 0.68, width 600 gives 0.8. Width 400 gives 0.533, which
            // is raised to 0.68. Width 900 gives 1.2, which is capped to 1.
            double scale = width / baseWidth;
            if (scale > 1.0) scale = 1.0;
            if (scale < minScale) scale = minScale;
            return scale;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
