using System;
using System.Globalization;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Converts available container width into a number of columns for a <c>UniformGrid</c>.
    /// Each grid card is expected to be roughly the target card width wide (180 by default),
    /// and the number of columns is clamped to [1, max columns] (6 by default).
    /// </summary>
    /// <example>
    /// 1200px container → 6 columns.
    /// 540px container (zoomed-out window) → 3 columns.
    /// </example>
    public class ResponsiveColumnsConverter : IValueConverter
    {
        /// <summary>
        /// Shared instance for use from XAML without declaring a resource.
        /// </summary>
        public static readonly ResponsiveColumnsConverter Instance = new ResponsiveColumnsConverter();

        /// <summary>
        /// Returns an int column count, always at least 1 and at most maxColumns.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Accept a single ActualWidth value. Parameter is optional, pipe-separated: "targetCardWidth|maxColumns".
            if (!(value is double width) || width <= 0)
            {
                return 1;
            }

            double targetWidth = 180.0;
            int maxColumns = 6;

            // Each part is applied only if it parses invariantly and is positive, so "abc|4" keeps
            // width 180 and sets 4 columns.
            if (parameter is string paramStr && !string.IsNullOrWhiteSpace(paramStr))
            {
                var parts = paramStr.Split('|');
                if (parts.Length >= 1 && double.TryParse(parts[0], NumberStyles.Any, CultureInfo.InvariantCulture, out var tw) && tw > 0)
                {
                    targetWidth = tw;
                }
                if (parts.Length >= 2 && int.TryParse(parts[1], NumberStyles.Any, CultureInfo.InvariantCulture, out var mc) && mc > 0)
                {
                    maxColumns = mc;
                }
            }

            // Floor drops partial cards: 1000 / 180 = 5.55 gives 5 columns.
            var columns = (int)Math.Floor(width / targetWidth);
            // A width narrower than one card still gets one column.
            if (columns < 1)
            {
                columns = 1;
            }

            if (columns > maxColumns)
            {
                columns = maxColumns;
            }

            return columns;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
