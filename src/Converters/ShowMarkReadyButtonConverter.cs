using System.Collections;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Hiện nút "Đánh dấu đã sẵn sàng giao" khi source đơn thuộc StoresHaveOrderReady, đơn không phải tạm thời,
    /// orderId chưa có trong danh sách truyền vào và orderStatus == MOI.
    /// </summary>
    public class ShowMarkReadyButtonConverter : IMultiValueConverter
    {
        /// <summary>
        /// values[0] is the order and values[1] is the list of orderIds already marked. With fewer
        /// than two bindings, or no order, the button stays hidden.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values.Length < 2 || values[0] is not Models.MerchantOrder order)
            {
                return Visibility.Collapsed;
            }

            if (order.temporaryOrder == true) return Visibility.Collapsed;

            // If values[1] is not an IList, for example while unset, no orderId counts as already
            // marked.
            if (values[1] is IList list && list.Contains(order.orderId))
                return Visibility.Collapsed;
            if (order.orderStatus != Models.Enum.MerchantOrderStatus.MOI) return Visibility.Collapsed;

            // The source check runs last, after the cheaper field checks.
            if (!Utils.Helper.IsSupportedOrderReady(order.orderSource))
                return Visibility.Collapsed;

            return Visibility.Visible;
        }

        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
