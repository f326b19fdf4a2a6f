/*
 * Turns a MerchantOrder placed in the DataContext into the visual state of one order card.
 * BindOrder reads the order, IsInGroup and the current user's permission. It gets the label,
 * color, readiness, item total and money text from ExternalViewerPageVM and writes the named
 * elements directly. It reruns on every change of the DataContext to an order and on every
 * IsInGroup change, and each branch sets visibility both ways, so a rebound card keeps nothing
 * from an earlier order.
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

namespace Ralvelia.Views.Pages;

public partial class ExternalViewerOrderRow : UserControl
{
    /// <summary>
    /// Background and foreground hex per source enum name, matched exactly; sources not listed get
    /// the blue fallback in BindOrder.
    /// </summary>
    private static readonly Dictionary<string, (string background, string foreground)> SourceColors = new()
    {
        ["GRAB"] = ("#00b14f", "#fff"),
        ["SPF"] = ("#FE5621", "#fff"),
        ["KDLRY"] = ("#28347c", "#fff"),
        ["BEFOOD"] = ("#FFC418", "#1d1d1d"),
        ["XANH"] = ("#28bdbf", "#1d1d1d"),
        ["SHOPEE"] = ("#EE4D2D", "#fff"),
        ["TIKTOK"] = ("#FE2C55", "#fff"),
    };

    public static readonly DependencyProperty IsInGroupProperty =
        DependencyProperty.Register(nameof(IsInGroup), typeof(bool), typeof(ExternalViewerOrderRow),
            new PropertyMetadata(false, OnIsInGroupChanged));

    /// <summary>
    /// Rebinds so the driver tag follows the new grouping; nothing happens until the DataContext is
    /// an order.
    /// </summary>
    private static void OnIsInGroupChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ExternalViewerOrderRow row && row.DataContext is MerchantOrder order)
            row.BindOrder(order);
    }

    public bool IsInGroup
    {
        get => (bool)GetValue(IsInGroupProperty);
        set => SetValue(IsInGroupProperty, value);
    }

    public static readonly DependencyProperty CardBackgroundProperty =
        DependencyProperty.Register(nameof(CardBackground), typeof(Brush), typeof(ExternalViewerOrderRow),
            new PropertyMetadata(Brushes.White));

    public Brush CardBackground
    {
        get => (Brush)GetValue(CardBackgroundProperty);
        set => SetValue(CardBackgroundProperty, value);
    }

    public ExternalViewerOrderRow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Setting the DataContext to null or a non-order skips binding, so the last order's values
        // remain on screen.
        if (e.NewValue is MerchantOrder order)
            BindOrder(order);
    }

    private void BindOrder(MerchantOrder order)
    {
        // Source tag
        var sourceText = Helper.DisplayOrderSource(order);
        // For example, an orderSource named SPF maps to orange with white text; the label comes
        // from Helper.DisplayOrderSource and need not match the key.
        var sourceKey = order.orderSource.ToString();
        SourceText.Text = sourceText;
        if (SourceColors.TryGetValue(sourceKey, out var sc))
        {
            SourceTag.Background = BrushFromHex(sc.background);
            SourceText.Foreground = BrushFromHex(sc.foreground);
        }
        else
        {
            SourceTag.Background = BrushFromHex("#3975dd");
            SourceText.Foreground = Brushes.White;
        }

        // Driver tag
        var driver = order.driver?.name ?? "";
        // Hidden inside a group, for a missing or empty driver name, and for the two literal names
        // excluded here.
        if (!IsInGroup && !string.IsNullOrEmpty(driver)
                       && driver != "Từ website" && driver != "Tại quán")
        {
            DriverTag.Visibility = Visibility.Visible;
            DriverText.Text = driver;
        }
        else
        {
            DriverTag.Visibility = Visibility.Collapsed;
        }

        // Order ID & Time
        DisplayOrderIdText.Text = order.displayOrderId;
        if (order.orderTime.HasValue)
        {
            // Uses a 24-hour clock, so an order at 9:07 PM reads 21:07.
            OrderTimeText.Text = $"Khách đặt: {order.orderTime.Value:HH:mm}";
            OrderTimeText.Visibility = Visibility.Visible;
        }
        else
        {
            OrderTimeText.Visibility = Visibility.Collapsed;
        }

        // Permission & Status
        var user = GlobalCurrentUserState.Instance;
        // The flag comes from the shared user state; it feeds GetStatusInfo and also decides
        // whether the price is hidden.
        var hasConfirmPermission = Helper.CheckPermission(user.Permissions,
            MerchantRolePermission.EXTERNAL_SEE_DON_BEP_CONFIRM_ORDER_BEFORE_COOK, user.IsTurnOnMerchantRole);

        var (statusLabel, statusColor) = ExternalViewerPageVM.GetStatusInfo(order, hasConfirmPermission);
        // Shared by the text, pill border, icon and left accent; an unparsable statusColor turns
        // all of them gray.
        var color = BrushFromHex(statusColor);
        var isReady = ExternalViewerPageVM.IsReady(order);

        // Status pill
        StatusText.Text = statusLabel;
        StatusText.Foreground = color;

        // Status pill background
        if (isReady)
        {
            StatusPill.Background = BrushFromHex("#FFFFFF");
            StatusPill.BorderBrush = color;
            StatusPill.BorderThickness = new Thickness(1);
        }
        else
        {
            // Tinted fill at 12%: alpha is (byte)(255 × 0.12) = 30.
            StatusPill.Background = BrushFromHex(statusColor, 0.12);
            StatusPill.BorderBrush = Brushes.Transparent;
            StatusPill.BorderThickness = new Thickness(0);
        }

        // Status icon (show only for "Sẵn sàng" when available)
        if (isReady && order.orderStatus == MerchantOrderStatus.SAN_SANG)
        {
            StatusIcon.Visibility = Visibility.Visible;
            StatusIcon.Foreground = color;
        }
        else
        {
            StatusIcon.Visibility = Visibility.Collapsed;
        }

        // Highlight ready orders: tinted green background and left border accent
        if (isReady)
        {
            // Accent Mint Green (#059669) background at 15% opacity
            CardBackground = BrushFromHex("#059669", 0.15);
            LeftBorderAccent.Visibility = Visibility.Visible;
            LeftBorderAccent.Background = color;
        }
        else
        {
            // White restores the default so a card moved off a ready order drops the green tint.
            CardBackground = Brushes.White;
            LeftBorderAccent.Visibility = Visibility.Collapsed;
        }

        // Items count
        var items = ExternalViewerPageVM.GetTotalItems(order);
        // GetTotalItems returning 3 shows "3 món".
        ItemsCountText.Text = $"{items} món";

        // Total price: only visible if no-permission-cook
        if (!hasConfirmPermission)
        {
            // If the formatter returns null or empty, the price line collapses instead of showing
            // blank text.
            var totalPrice = ExternalViewerPageVM.FormatMoney(order.totalDisplay);
            if (!string.IsNullOrEmpty(totalPrice))
            {
                TotalPriceText.Text = totalPrice;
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
    /// Alpha always comes from the opacity argument, so #059669 at 0.15 gets alpha 38, and alpha
    /// digits in the input are dropped.
    /// </summary>
    private static SolidColorBrush BrushFromHex(string hex, double opacity = 1.0)
    {
        try
        {
            var c = (Color)ColorConverter.ConvertFromString(hex);
            c.A = (byte)(255 * opacity);
            return new SolidColorBrush(c);
        }
        catch
        {
            // Malformed input returns the shared gray brush, so BindOrder never throws here.
            return Brushes.Gray;
        }
    }
}
