/*
 * Shows an element once a width reaches a threshold, or the opposite when inverted. The parameter
 * has the form "threshold|inverse", so "900|inverse" shows the element only below 900.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    public class WidthThresholdToVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Non-double values, null included, leave the element visible.
            if (value is not double width)
                return Visibility.Visible;

            double threshold = 680;
            bool invert = false;

            if (parameter is string p)
            {
                var parts = p.Split('|');
                // An unparsable first part keeps the default of 680. A second part other than
                // "inverse" (in any case) is ignored.
                if (parts.Length > 0 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
                    threshold = t;
                if (parts.Length > 1 && parts[1].Equals("inverse", StringComparison.OrdinalIgnoreCase))
                    invert = true;
            }

            // The threshold itself counts as wide, so a width of 680 with no parameter gives
            // Visible.
            bool show = width >= threshold;
            if (invert)
                show = !show;

            return show ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
