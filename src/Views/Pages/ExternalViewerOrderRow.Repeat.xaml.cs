/*
 * Fills one order card from a MerchantOrder set as its DataContext. The card shows a colored
 * source tag, an optional driver tag, the ID and order time, a status pill, the item count and the
 * total. BindOrder does all of this and runs again whenever the DataContext becomes an order or
 * IsInGroup changes. For that reason every element is set in both branches of each check, so
 * nothing from an earlier order stays on screen. Status text and color, readiness, item count and
 * money text come from static helpers on ExternalViewerPageVM.
 */
using Ralvelia.Models;
using Ralvelia.Models.Enum;
using Ralvelia.State;
using Ralvelia.Utils;
using Ralvelia.ViewModels.PageViewModels;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Ralvelia.Views.Pages
{
    public partial class ExternalViewerOrderRow : UserControl
    {
        /// <summary>
        /// Defaults to false; changing it re-runs BindOrder, because the driver tag is shown only
        /// when the row is not in a group.
        /// </summary>
        public static readonly DependencyProperty IsInGroupProperty =
            DependencyProperty.Register(nameof(IsInGroup), typeof(bool), typeof(ExternalViewerOrderRow),
                new PropertyMetadata(false, OnIsInGroupChanged));

        public static readonly DependencyProperty CardBackgroundProperty =
            DependencyProperty.Register(nameof(CardBackground), typeof(Brush), typeof(ExternalViewerOrderRow),
                new PropertyMetadata(Brushes.White));

        public bool IsInGroup
        {
            get => (bool)GetValue(IsInGroupProperty);
            set => SetValue(IsInGroupProperty, value);
        }

        public Brush CardBackground
        {
            get => (Brush)GetValue(CardBackgroundProperty);
            set => SetValue(CardBackgroundProperty, value);
        }

        // Màu nền / màu chữ của tag nguồn đơn; nguồn không có trong bảng dùng xanh dương mặc định.
        private static readonly Dictionary<string, (string bg, string text)> SourceColors = new()
        {
            ["GRAB"]    = ("#00b14f", "#fff"),   // xanh lá đặc trưng GrabFood
            ["SPF"]     = ("#FE5621", "#fff"),   // cam ShopeeFood
            ["KDLRY"]   = ("#28347c", "#fff"),
            ["BEFOOD"]  = ("#FFC418", "#1d1d1d"),
            ["XANH"]    = ("#28bdbf", "#1d1d1d"),
            ["SHOPEE"]  = ("#EE4D2D", "#fff"),
            ["TIKTOK"]  = ("#FE2C55", "#fff"),
        };

        public ExternalViewerOrderRow()
        {
            InitializeComponent();
            // Subscribed after InitializeComponent so the named elements that BindOrder writes to
            // already exist when the first DataContext arrives.
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Only an order triggers a bind; null or any other value leaves the row showing what
            // it last bound.
            if (e.NewValue is MerchantOrder order)
                BindOrder(order);
        }

        private static void OnIsInGroupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Does nothing before an order is the DataContext; the first BindOrder reads IsInGroup
            // directly anyway.
            if (d is ExternalViewerOrderRow row && row.DataContext is MerchantOrder order)
                row.BindOrder(order);
        }

        private void BindOrder(MerchantOrder order)
        {
            // Source tag
            string orderSource = Helper.DisplayOrderSource(order);
            // The lookup key is the enum name of orderSource, matched case-sensitively against
            // SourceColors. A source named GRAB gets green with white text, while the visible
            // label comes separately from Helper.
            string key = order.orderSource.ToString();

            SourceText.Text = orderSource;

            if (SourceColors.TryGetValue(key, out var colors))
            {
                SourceTag.Background = BrushFromHex(colors.bg);
                SourceText.Foreground = BrushFromHex(colors.text);
            }
            else
            {
                SourceTag.Background = BrushFromHex("#3975dd"); // xanh dương mặc định
                SourceText.Foreground = Brushes.White;
            }

            // Driver tag
            string driverName = order.driver?.name ?? "";
            // A null driver becomes an empty name; the tag shows only outside a group and only for
            // a non-empty name that is neither of the two excluded literals.
            if (!IsInGroup && !string.IsNullOrEmpty(driverName) && driverName != "Từ website" && driverName != "Tại quán")
            {
                DriverTag.Visibility = Visibility.Visible;
                DriverText.Text = driverName;
            }
            else
            {
                DriverTag.Visibility = Visibility.Collapsed;
            }

            // Order ID
            DisplayOrderIdText.Text = order.displayOrderId;

            // Order time
            if (order.orderTime.HasValue)
            {
                // HH is a 24-hour clock, so an order at 2:05 PM reads 14:05; with no orderTime the
                // line is collapsed rather than left blank.
                OrderTimeText.Text = $"Khách đặt: {order.orderTime.Value:HH:mm}";
                OrderTimeText.Visibility = Visibility.Visible;
            }
            else
            {
                OrderTimeText.Visibility = Visibility.Collapsed;
            }

            // Status
            var state = GlobalCurrentUserState.Instance;
            // Computed once and used twice: it changes the label and color GetStatusInfo returns,
            // and when true it hides the total price.
            bool isConfirmedPermission = Helper.CheckPermission(state.Permissions,
             MerchantRolePermission.EXTERNAL_SEE_DON_BEP_CONFIRM_ORDER_BEFORE_COOK, state.IsTurnOnMerchantRole);
            var (statusText, statusHex) = ExternalViewerPageVM.GetStatusInfo(order, isConfirmedPermission);

            // One brush for the status text, pill border, icon and left accent, so all of them
            // match.
            var statusBrush = BrushFromHex(statusHex);

            StatusText.Text = statusText;
            StatusText.Foreground = statusBrush;
            // Đơn sẵn sàng: nền trắng + viền màu trạng thái; trạng thái khác: nền nhạt, không viền.
            bool readyMarker = ExternalViewerPageVM.IsReady(order);
            // The 0.12 opacity gives alpha (byte)(255 × 0.12) = 30 of 255.
            StatusPill.Background = readyMarker ? BrushFromHex("#FFFFFF") : BrushFromHex(statusHex, 0.12);
            StatusPill.BorderBrush = readyMarker ? statusBrush : Brushes.Transparent;
            StatusPill.BorderThickness = new Thickness(readyMarker ? 1 : 0);
            // Status icon: chỉ hiển thị icon check-circle cho SAN_SANG
            if (readyMarker && order.orderStatus == MerchantOrderStatus.SAN_SANG)
            {
                StatusIcon.Visibility = Visibility.Visible;
                StatusIcon.Foreground = statusBrush;
            }
            else
            {
                StatusIcon.Visibility = Visibility.Collapsed;
            }

            // Nền thẻ + viền trái nổi bật chỉ cho đơn sẵn sàng.
            if (readyMarker)
            {
                // Alpha here is (byte)(255 × 0.15) = 38, a faint green whatever the status color
                // is.
                CardBackground = BrushFromHex("#059669", 0.15);
                LeftBorderAccent.Visibility = Visibility.Visible;
                LeftBorderAccent.Background = statusBrush;
            }
            else
            {
                // Reset to white so a row rebound from a ready order to another order loses its
                // tint.
                CardBackground = Brushes.White;
                LeftBorderAccent.Visibility = Visibility.Collapsed;
            }

            // Items count
            int totalItems = ExternalViewerPageVM.GetTotalItems(order);
            ItemsCountText.Text = $"{totalItems} món";

            // Total — ẩn khi có quyền xác nhận đơn trước khi nấu
            if (!isConfirmedPermission)
            {
                // A null or empty formatted amount collapses the total instead of showing a blank
                // field.
                string total = ExternalViewerPageVM.FormatMoney(order.totalDisplay);
                if (!string.IsNullOrEmpty(total))
                {
                    TotalPriceText.Text = total;
                    TotalPriceText.Visibility = Visibility.Visible;
                }
                else
                {
                    TotalPriceText.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                TotalPriceText.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Parses any string ColorConverter accepts, such as #fff, then overwrites the alpha with
        /// 255 × opacity truncated to a byte, so alpha given in the hex is ignored.
        /// </summary>
        private static SolidColorBrush BrushFromHex(string hex, double opacity = 1.0)
        {
            try
            {
                var color = (Color)ColorConverter.ConvertFromString(hex);
                color.A = (byte)(255 * opacity);
                return new SolidColorBrush(color);
            }
            catch
            {
                // A malformed string ends here as the shared gray brush instead of an exception
                // thrown out of BindOrder.
                return Brushes.Gray;
            }
        }
    }
}
