/*
 * Handles the dish list and category strip, forwarding clicks to TaiQuanPageVM commands taken from
 * DataContext. Load-more is debounced: each downward scroll near the bottom restarts a 120 ms
 * timer, so LoadMoreFilteredDishes runs once after scrolling pauses. The strip's arrow buttons and
 * mouse wheel compute a target horizontal offset and pass it to SmoothScrollTo, which eases the
 * strip there frame by frame.
 */
using Ralvelia.Models;
using Ralvelia.ViewModels.PageViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace Ralvelia.Views.Components.TaiQuan;

public partial class MenuListContent : UserControl
{
    /// <summary>
    /// Pixels moved per arrow click, and the length of each eased scroll.
    /// </summary>
    private const double SCROLL_STEP = 200.0;
    private const int SCROLL_DURATION_MS = 300;

    private readonly DispatcherTimer _loadMoreDebounceTimer;

    /// <summary>
    /// This is null when DataContext is not the page view model, and then every handler does
    /// nothing.
    /// </summary>
    private TaiQuanPageVM? ViewModel => DataContext as TaiQuanPageVM;

    public MenuListContent()
    {
        InitializeComponent();

        _loadMoreDebounceTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(120)
        };
        _loadMoreDebounceTimer.Tick += (s, e) =>
        {
            // Stopping first makes each restart fire only once.
            _loadMoreDebounceTimer.Stop();
            ViewModel?.LoadMoreFilteredDishes();
        };
    }

    private void DishListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Upward scrolls and events with no vertical movement never trigger loading.
        if (e.VerticalChange <= 0)
        {
            return;
        }

        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        // Example: with ScrollableHeight 2000 and offset 1600, remain is 400, which is within 420,
        // so loading is scheduled.
        const double nearBottomThreshold = 420;
        var remain = scrollViewer.ScrollableHeight - scrollViewer.VerticalOffset;
        if (remain > nearBottomThreshold)
        {
            return;
        }

        // Stop then Start resets the interval, so a burst of scroll events keeps postponing the
        // load until 120 ms pass without one.
        _loadMoreDebounceTimer.Stop();
        _loadMoreDebounceTimer.Start();
    }

    private void DishCard_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        // The Tag carries the bound dish; elements without a RestoDish Tag are ignored.
        if (element.Tag is not RestoDish dish) return;
        ViewModel?.AddDishToCartCommand.Execute(dish);
    }

    private void AllCategoryChip_Click(object sender, MouseButtonEventArgs e)
    {
        // A null argument selects all categories.
        ViewModel?.SelectCategoryCommand.Execute(null);
    }

    private void CategoryChip_Click(object sender, MouseButtonEventArgs e)
    {
        if (sender is not FrameworkElement element) return;
        if (element.Tag is not RestoCategoryDishes category) return;
        ViewModel?.SelectCategoryCommand.Execute(category);
    }

    private void CategoryScrollLeft_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        SmoothScrollTo(Math.Max(0, CategoryScrollViewer.HorizontalOffset - SCROLL_STEP));
    }

    private void CategoryScrollRight_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var maxOffset = CategoryScrollViewer.ExtentWidth - CategoryScrollViewer.ViewportWidth;
        SmoothScrollTo(Math.Min(maxOffset, CategoryScrollViewer.HorizontalOffset + SCROLL_STEP));
    }

    private void CategoryScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            var maxOffset = Math.Max(0, sv.ExtentWidth - sv.ViewportWidth);
            // Delta is positive when the wheel turns away from the user, so the strip moves left;
            // one 120-unit notch moves 120 px, clamped to the scrollable range.
            var newOffset = Math.Clamp(sv.HorizontalOffset - e.Delta, 0, maxOffset);
            SmoothScrollTo(newOffset);
            // Handling the preview event stops the wheel from also causing the default vertical
            // scrolling.
            e.Handled = true;
        }
    }

    private void SmoothScrollTo(double targetOffset)
    {
        var from = CategoryScrollViewer.HorizontalOffset;
        var duration = SCROLL_DURATION_MS;
        var startTime = DateTime.MinValue;
        EventHandler? handler = null;
        // The handler is declared before assignment so the lambda can unsubscribe itself once t
        // reaches 1.
        handler = (s, e) =>
        {
            // The clock starts at the first rendered frame rather than at the call.
            if (startTime == DateTime.MinValue)
            {
                startTime = DateTime.Now;
            }

            var elapsed = (DateTime.Now - startTime).TotalMilliseconds;
            var t = Math.Min(elapsed / duration, 1.0);
            // Cubic ease-out: at t = 0.5, eased is 0.875, so most of the distance is covered
            // early.
            var eased = 1 - Math.Pow(1 - t, 3);

            CategoryScrollViewer.ScrollToHorizontalOffset(from + (targetOffset - from) * eased);

            if (t >= 1.0)
            {
                System.Windows.Media.CompositionTarget.Rendering -= handler!;
            }
        };

        System.Windows.Media.CompositionTarget.Rendering += handler;
    }
}
