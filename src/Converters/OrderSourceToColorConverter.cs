/*
 * Maps an order source, given either as a string or as an enum value whose name is used, to a tint
 * brush for the UI; sources it does not list, and values of any other type, get white.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace Ralvelia.Converters
{
    public class OrderSourceToColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Matching is exact and case-sensitive on the MerchantOrderSource name (the bound
            // orderSource enum, or its name as a string); unknown or differently cased sources fall to white.
            if ((value as string ?? (value as Enum)?.ToString()) is string orderSource)
            {
                // Every call builds a fresh brush; "RESTO" and "WEBSITE" share one colour, and any
                // name outside these arms, such as "Grab", takes the discard arm.
                return orderSource switch
                {
                    "GRAB" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8F5E9")),
                    "SPF" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE0B2")),
                    "BAEMIN" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E1F5FE")),
                    "GOJEK" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F3E5F5")),
                    "BEFOOD" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF9C4")),
                    "KDLRY" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFEBEE")),
                    "XANH" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E0F2F1")),
                    "RESTO" or "WEBSITE" => new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F5F5F5")),
                    _ => new SolidColorBrush(Colors.White)
                };
            }
            // Reached for null and for values that are neither strings nor enums; a boxed int, for
            // example, is not an Enum, so it ends here.
            return new SolidColorBrush(Colors.White);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
