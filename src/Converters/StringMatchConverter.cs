/*
 * Compares the bound value's string form with the converter parameter, ignoring case. It returns
 * Visibility when the target asks for it and a bool otherwise, and the shared Instance lets markup
 * reuse one object.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    public class StringMatchConverter : IValueConverter
    {
        public static readonly StringMatchConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Null on either side becomes empty, so a null value matches an empty or missing
            // parameter.
            var left = value?.ToString() ?? string.Empty;
            var right = parameter?.ToString() ?? string.Empty;
            var match = string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

            if (targetType == typeof(Visibility))
                return match ? Visibility.Visible : Visibility.Collapsed;

            return match;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Converting back writes only when the value is true, setting the source to the
            // parameter. False leaves the source untouched.
            if (value is bool b && b)
                return parameter?.ToString() ?? string.Empty;

            return Binding.DoNothing;
        }
    }
}
