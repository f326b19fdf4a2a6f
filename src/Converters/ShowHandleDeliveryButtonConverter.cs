using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;
using Ralvelia.Utils;
using System.Globalization;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    /// <summary>
    /// Converter kiểm soát hiển thị nút "Xuất điểm giao hàng" dựa trên các điều kiện
    /// </summary>
    public class ShowHandleDeliveryButtonConverter : IValueConverter
    {
        private const string JALNORO_EMAIL_HOTRO = "hotro@store.example";

        /// <summary>
        /// Each check below can hide the button on its own; it shows only when every one passes. A
        /// non-order value gives Collapsed rather than an error.
        /// </summary>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MerchantOrder order)
            {
                return System.Windows.Visibility.Collapsed;
            }

            // ✅ Kiểm tra temporaryOrder
            if (order.temporaryOrder == true)
            {
                return System.Windows.Visibility.Collapsed;
            }

            // ✅ Kiểm tra trạng thái đơn hàng - hỗ trợ MOI và SAN_SANG
            if (!(order.orderStatus == MerchantOrderStatus.MOI ||
                  order.orderStatus == MerchantOrderStatus.SAN_SANG))
            {
                return System.Windows.Visibility.Collapsed;
            }

            // ✅ Kiểm tra orderSource có trong danh sách được hỗ trợ
            if (!Helper.IsSupportedOrderDelivery(order.orderSource))
            {
                return System.Windows.Visibility.Collapsed;
            }

            // ✅ Kiểm tra user hiện tại có phải tài khoản hỗ trợ không
            var currentUser = GlobalCurrentUserState.Instance.User;
            // The match ignores case, and a missing user or email leaves the button visible.
            if (currentUser?.Email?.Equals(JALNORO_EMAIL_HOTRO, StringComparison.OrdinalIgnoreCase) == true)
            {
                return System.Windows.Visibility.Collapsed; // Không cho phép tài khoản hỗ trợ
            }

            // ✅ Kiểm tra đơn đã có deliveryID chưa (đã xuất điểm giao hàng thành công)
            if (order.deliveryPartner != null && !string.IsNullOrEmpty(order.deliveryPartner.deliveryID))
            {
                return System.Windows.Visibility.Collapsed; // Đã có deliveryID → Ẩn nút
            }

            // ✅ Tất cả điều kiện đều thỏa mãn
            return System.Windows.Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
