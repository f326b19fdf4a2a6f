/*
 * Combines two bound flags into the visibility of an option item's quantity controls, shown only
 * when values[0] is true and values[1] is not true.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    public class OptionItemQtyControlsVisibilityConverter : IMultiValueConverter
    {
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values == null || values.Length < 2) return Visibility.Collapsed;
            // A missing, non-bool or false first value collapses the controls.
            if (!(values[0] is bool isRestaurantMode) || !isRestaurantMode) return Visibility.Collapsed;
            // A null or non-bool second value counts as not eaten, so the controls stay visible.
            if (values[1] is bool isEaten && isEaten) return Visibility.Collapsed;
            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
