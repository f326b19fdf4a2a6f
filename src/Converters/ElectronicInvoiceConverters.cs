/*
 * Three one-way WPF converters. One shows the electronic-invoice badge only when both the order
 * and the global current-user state allow it. One maps a remaining-debt double to a paid/unpaid
 * label, visibility or bool, chosen by the parameter, and one rewrites a delivery partner's status
 * as driver-facing text.
 */
using Ralvelia.Models;
using Ralvelia.State;
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Ralvelia.Converters
{
    public class ElectronicInvoiceBadgeVisibilityConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is not MerchantOrder order)
            {
                return Visibility.Collapsed;
            }

            var state = GlobalCurrentUserState.Instance;
            // Comparing the nullable flag with true hides the badge when the setting is false or
            // null.
            if (state.IsTurnOnElectronicInvoiceInfoInApp != true)
            {
                return Visibility.Collapsed;
            }

            // A missing user, or a connector count of zero or below, hides the badge; a count of 1
            // is enough.
            var quantity = state.User?.NumberRestoInvoiceConnector;
            if (!quantity.HasValue || quantity.Value < 1)
            {
                return Visibility.Collapsed;
            }

            if (order.orderStatus == Models.Enum.MerchantOrderStatus.DA_HUY)
            {
                return Visibility.Collapsed;
            }

            // Zero totals still show the badge; only negative totals hide it.
            if (order.totalDisplay < 0m)
            {
                return Visibility.Collapsed;
            }

            return Visibility.Visible;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class DebtRemainingStatusConverter : IValueConverter
    {
        private static bool IsPaid(object value)
        {
            // Only a boxed double can count as paid, with a tolerance of 0.001, so 0.0005 is paid
            // and 0.002 is not; null or any other numeric type reads as unpaid.
            return value is double d && d <= 0.001;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var isPaid = IsPaid(value);
            // A null or unknown parameter falls through to the raw bool, so the binding target
            // must accept a bool.
            return (parameter ?? string.Empty).ToString() switch
            {
                "Text" => isPaid ? "Đã tất toán" : "Còn nợ",
                "Paid" => isPaid ? Visibility.Visible : Visibility.Collapsed,
                "Unpaid" => isPaid ? Visibility.Collapsed : Visibility.Visible,
                _ => isPaid
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    public class DeliveryPartnerStatusDisplayConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MerchantOrder order && order.deliveryPartner != null)
            {
                // Unlisted statuses are shown unchanged, and "UNKNOWN" becomes a no-driver
                // message.
                return order.deliveryPartner.status switch
                {
                    "Chờ nhận hàng" => "Tài xế chờ nhận hàng",
                    "Đang đến" => "Tài xế đang đến",
                    "Chờ giao" => "Tài xế chờ giao",
                    "Đang trả hàng" => "Tài xế đang trả hàng",
                    "Đã trả hàng" => "Tài xế đã trả hàng",
                    "Đã giao xong" => "Tài xế đã giao xong",
                    "Không thành công" => "Tài xế hủy",
                    "UNKNOWN" => "Không có tài xế",
                    _ => order.deliveryPartner.status
                };
            }

            return string.Empty;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
