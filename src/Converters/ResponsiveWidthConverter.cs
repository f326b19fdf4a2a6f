using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Converts container width to appropriate card width for responsive grid
    /// </summary>
    public class ResponsiveWidthConverter : IMultiValueConverter
    {
        // Responsive breakpoints
        private const double LARGE_BREAKPOINT = 1200; // 3 columns
        /// <summary>
        /// Breakpoints are compared against width after the scrollbar is removed, not the raw
        /// width.
        /// </summary>
        private const double MEDIUM_BREAKPOINT = 768;  // 2 columns
        private const double CARD_MARGIN = 16;          // 8px margin on each side
        
        /// <summary>
        /// Width reserved for the vertical scrollbar inside the ScrollViewer.
        /// Subtracted from the container width so the last column is not clipped.
        /// </summary>
        private const double SCROLLBAR_WIDTH = 22;

        /// <summary>
        /// Minimum card width to avoid unreadable cards on very narrow maximized windows.
        /// </summary>
        private const double MIN_CARD_WIDTH = 220;
        
        /// <summary>
        /// Only values[0] is read; any further bound values are ignored.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length == 0)
                return MIN_CARD_WIDTH;
                
            // Get container width
            if (values[0] is double width)
            {
                // During window maximize/restore animation the container width can be temporarily 0, NaN or Infinity.
                // Returning MIN_CARD_WIDTH (220) in that transient frame causes all cards in the ItemsControl to be measured
                // at 220x exactly, and WPF caches that measurement making the wrap width look "stuck" after restore.
                // Returning DependencyProperty.UnsetValue keeps the previous (valid) width instead of corrupting the binding.
                if (double.IsNaN(width) || double.IsInfinity(width) || width <= 0)
                {
                    return DependencyProperty.UnsetValue;
                }

                // E.g. 1222 wide gives usable 1200, so three columns of 1200/3 - 16 = 384.
                var usableWidth = width - SCROLLBAR_WIDTH;
                // Reached only for widths up to 22, where the scrollbar alone fills the space.
                if (usableWidth <= 0)
                    return MIN_CARD_WIDTH;

                double cardWidth;
                if (usableWidth >= LARGE_BREAKPOINT)
                {
                    // Large screen (>= 1200px): 3 columns
                    cardWidth = (usableWidth / 3) - CARD_MARGIN;
                }
                else if (usableWidth >= MEDIUM_BREAKPOINT)
                {
                    // Medium screen (768px - 1199px): 2 columns
                    cardWidth = (usableWidth / 2) - CARD_MARGIN;
                }
                else
                {
                    // Small/maximized window: single column fitting the actual container width
                    cardWidth = usableWidth - CARD_MARGIN;
                }

                // Narrow two-column results can fall below the floor: usable 800 gives 384, but
                // usable 400 in one column gives 384 too, and usable 200 gives 220.
                return Math.Max(cardWidth, MIN_CARD_WIDTH);
            }
                
            // A non-double first value, such as null, also yields the minimum width.
            return MIN_CARD_WIDTH;
        }
        
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
