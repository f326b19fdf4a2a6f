/*
 * Attached boolean property that, when true on an element, swallows its preview mouse-wheel event
 * and re-raises the same delta as a bubbling MouseWheel event from that element, letting an
 * enclosing scroll container receive wheel scrolling.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Ralvelia.Utils
{
    public static class ListBoxScrollHelper
    {
        public static readonly DependencyProperty BubbleScrollProperty =
            DependencyProperty.RegisterAttached(
                "BubbleScroll",
                typeof(bool),
                typeof(ListBoxScrollHelper),
                new PropertyMetadata(false, OnChanged));

        public static void SetBubbleScroll(DependencyObject d, bool v) => d.SetValue(BubbleScrollProperty, v);
        public static bool GetBubbleScroll(DependencyObject d) => (bool)d.GetValue(BubbleScrollProperty);

        private static void OnChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not UIElement ui) return;
            // Subscription follows the value, so switching back to false removes the handler.
            if ((bool)e.NewValue)
                ui.PreviewMouseWheel += OnPreviewMouseWheel;
            else
                ui.PreviewMouseWheel -= OnPreviewMouseWheel;
        }

        private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Marking the preview handled keeps the wheel from reaching the element's own
            // scrolling; the copy is raised on the sender so it bubbles to ancestors.
            e.Handled = true;
            var element = (UIElement)sender;
            element.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
            {
                RoutedEvent = UIElement.MouseWheelEvent
            });
        }
    }
}
