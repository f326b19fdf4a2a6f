/*
 * Code-behind for a horizontally scrolling list of order dish rows bound to TaiQuanPageVM.
 * Clicking a row toggles selection for its whole group of item lines, plus and minus buttons
 * change a row's ready quantity, and an order button opens the detail view, all by calling the
 * view model. A separate bottom ScrollBar mirrors the ScrollViewer:
 * UpdateHorizontalScrollNavButtons pushes sizes and offset into it under the
 * _isSyncingBottomScrollBar flag, and the bar's ValueChanged scrolls the viewer. The left and
 * right buttons move by 320 px and show only when there is room to scroll that way.
 */
using System;
using Ralvelia.ViewModels.PageViewModels;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Ralvelia.Models;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Views.Components.TaiQuan;

public partial class DonBepListContent : UserControl
{
    /// <summary>
    /// Pixels moved per arrow click; the click handlers clamp the result to the scroll range.
    /// </summary>
    private const double HorizontalScrollStep = 320;

    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    /// <summary>
    /// Looked up by name on each access; null when no element with that name is found.
    /// </summary>
    private ScrollBar? BottomScrollBar => FindName("BepBottomScrollBar") as ScrollBar;

    /// <summary>
    /// True while code writes to the bottom bar, so its ValueChanged handler does not scroll the
    /// viewer in response.
    /// </summary>
    private bool _isSyncingBottomScrollBar;

    public DonBepListContent()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        // Resizing changes ScrollableWidth, so the bar range and button visibility are recomputed.
        SizeChanged += (_, _) => UpdateHorizontalScrollNavButtons();
    }

    private void OnLoaded(object? sender, RoutedEventArgs e)
    {
        if (BottomScrollBar is not null)
        {
            // Removing before adding keeps a single subscription if Loaded fires more than once,
            // for example when the control is added to the tree again.
            BottomScrollBar.ValueChanged -= BepBottomScrollBar_ValueChanged;
            BottomScrollBar.ValueChanged += BepBottomScrollBar_ValueChanged;
        }

        UpdateHorizontalScrollNavButtons();
    }

    /// <summary>
    /// Bấm vào một dòng món thì bật/tắt chọn cả nhóm: nếu mọi dòng trong nhóm
    /// đã được chọn thì bỏ chọn tất cả, ngược lại chọn những dòng chưa chọn.
    /// Bấm trong hàng số lượng sẵn sàng thì bỏ qua.
    /// </summary>
    private void BepDishRow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not BepOrderDishRow row)
            return;
        if (ViewModel is null) return;

        if (IsInsideReadyQuantityRow(e.OriginalSource as DependencyObject, fe))
            return;

        // Example: with three lines of which two are selected, allLinesSelected is false, so only
        // the third is toggled and the whole group ends up selected; a second click then deselects
        // all three. An empty group counts as not all selected and toggles nothing.
        bool allLinesSelected = row.GroupLines.Count > 0 &&
            row.GroupLines.All(x => ViewModel.BepIsItemLineSelected(row.Order, x));

        foreach (var line in row.GroupLines)
        {
            bool lineSelected = ViewModel.BepIsItemLineSelected(row.Order, line);
            if (allLinesSelected && lineSelected)
                ViewModel.BepToggleItemLine(row.Order, line);
            else if (!allLinesSelected && !lineSelected)
                ViewModel.BepToggleItemLine(row.Order, line);
        }

        // Marks the press handled even for an empty group, so ordinary handlers further along the
        // route do not also act on it.
        e.Handled = true;
    }

    private static bool IsInsideReadyQuantityRow(DependencyObject? source, DependencyObject stopAt)
    {
        // Walks up from the clicked element until it reaches the row itself; a tagged
        // ready-quantity element on the way means the click belongs to the quantity controls.
        while (source is not null && !ReferenceEquals(source, stopAt))
        {
            if (source is FrameworkElement { Tag: "BepReadyQuantityRow" })
                return true;

            // Visual parents are used for visuals; other elements, such as text content, have only
            // logical parents.
            source = source is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D
                ? System.Windows.Media.VisualTreeHelper.GetParent(source)
                : LogicalTreeHelper.GetParent(source);
        }

        return false;
    }

    private void BepReadyQuantityMinus_Click(object sender, RoutedEventArgs e)
        => ChangeReadyQuantity(sender, -1);

    private void BepReadyQuantityPlus_Click(object sender, RoutedEventArgs e)
        => ChangeReadyQuantity(sender, 1);

    private void ChangeReadyQuantity(object sender, int delta)
    {
        if (sender is not FrameworkElement fe || fe.DataContext is not BepOrderDishRow row) return;
        ViewModel?.BepChangeDishReadyQuantity(row, delta);
    }

    private void OpenOrderDetail_Click(object sender, RoutedEventArgs e)
    {
        // The order comes from the button's Tag, not from its DataContext.
        if (sender is not FrameworkElement fe || fe.Tag is not MerchantOrder order) return;
        ViewModel?.NavigateToDetailCommand.Execute(order);
    }

    // MARK: - Horizontal scroll

    private void ScrollLeftButton_Click(object sender, RoutedEventArgs e)
    {
        // Example: an offset of 200 minus the 320 step clamps to 0.
        var offset = Math.Max(0, BepHorizontalScroll.HorizontalOffset - HorizontalScrollStep);
        BepHorizontalScroll.ScrollToHorizontalOffset(offset);
        UpdateHorizontalScrollNavButtons();
    }

    private void ScrollRightButton_Click(object sender, RoutedEventArgs e)
    {
        var max = BepHorizontalScroll.ScrollableWidth;
        // Clamped to ScrollableWidth, so a click near the end stops exactly at the right edge.
        var offset = Math.Min(max, BepHorizontalScroll.HorizontalOffset + HorizontalScrollStep);
        BepHorizontalScroll.ScrollToHorizontalOffset(offset);
        UpdateHorizontalScrollNavButtons();
    }

    private void BepHorizontalScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        UpdateHorizontalScrollNavButtons();
    }

    private void BepBottomScrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (_isSyncingBottomScrollBar || BepHorizontalScroll is null) return;
        if (BottomScrollBar is null) return;
        // Differences under half a pixel are ignored, so rounding between the bar and the viewer
        // does not trigger another scroll.
        if (Math.Abs(BepHorizontalScroll.HorizontalOffset - BottomScrollBar.Value) >= 0.5)
            BepHorizontalScroll.ScrollToHorizontalOffset(BottomScrollBar.Value);
    }

    private void UpdateHorizontalScrollNavButtons()
    {
        // Returns without work while any of the three named elements is unavailable.
        if (ScrollLeftButton is null || ScrollRightButton is null || BepHorizontalScroll is null)
            return;

        var scrollable = BepHorizontalScroll.ScrollableWidth;
        if (BottomScrollBar is not null)
        {
            _isSyncingBottomScrollBar = true;
            BottomScrollBar.Minimum = 0;
            BottomScrollBar.Maximum = Math.Max(0, scrollable);
            BottomScrollBar.ViewportSize = BepHorizontalScroll.ViewportWidth;
            // A page click on the bar moves 90% of the viewport, but at least 80 px; a 600 px
            // viewport pages by 540.
            BottomScrollBar.LargeChange = Math.Max(80, BepHorizontalScroll.ViewportWidth * 0.9);
            BottomScrollBar.Value = Math.Min(Math.Max(0, scrollable), BepHorizontalScroll.HorizontalOffset);
            _isSyncingBottomScrollBar = false;
        }

        // One pixel or less of overflow counts as nothing to scroll, so both buttons are hidden.
        if (scrollable <= 1)
        {
            ScrollLeftButton.Visibility = Visibility.Collapsed;
            ScrollRightButton.Visibility = Visibility.Collapsed;
            return;
        }

        // The half-pixel tolerance hides the left button at the start and the right one at the
        // end; with scrollable 800 and offset 799.7, only the left button shows.
        ScrollLeftButton.Visibility = BepHorizontalScroll.HorizontalOffset > 0.5
            ? Visibility.Visible
            : Visibility.Collapsed;

        ScrollRightButton.Visibility = BepHorizontalScroll.HorizontalOffset < scrollable - 0.5
            ? Visibility.Visible
            : Visibility.Collapsed;

        BepHorizontalScroll.HorizontalScrollBarVisibility = scrollable > 1
            ? ScrollBarVisibility.Visible
            : ScrollBarVisibility.Disabled;
    }
}
