/*
 * Decides whether an order row's edit icon is shown. Anything that is not a MerchantOrder gets
 * Collapsed, and so does any order that fails one of the checks. The checks run in order as early
 * returns, and the last one hands the whole order to Helper.TableMapShowEditButton.
 */
using System.Globalization;
using Ralvelia.Models;
using Ralvelia.Utils;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    public class ShowTaiQuanListEditIconConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MerchantOrder order) return System.Windows.Visibility.Collapsed;

            // ✅ Ẩn button đối với đơn tạm thời từ website
            if (order.temporaryOrder == true && Utils.Helper.IsOrderAtWebsite(order.orderSource))
                return System.Windows.Visibility.Collapsed;

            // Temporary orders from sources other than the website pass the previous check, so
            // they are filtered only here.
            if (!Utils.Helper.CheckWebOrTaiQuanOrder(order.orderSource))
                return System.Windows.Visibility.Collapsed;

            // Completed orders and cancelled orders (next check) both hide the icon.
            if (Utils.Helper.IsHoanThanhStatus(order.orderStatus))
                return System.Windows.Visibility.Collapsed;

            if (Utils.Helper.IsCancelOrder(order.orderStatus))
                return System.Windows.Visibility.Collapsed;

            if (!Utils.Helper.TableMapShowEditButton(order))
                return System.Windows.Visibility.Collapsed;

            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // The converter is one-way, and binding back throws.
            throw new NotImplementedException();
        }
    }
}
