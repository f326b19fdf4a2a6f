using System;
using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views;

public static class FocusExtension
{
    /// <summary>
    /// Attached flag that pulls keyboard focus when a binding sets it true; binds two-way so the
    /// reset to false flows back to the source.
    /// </summary>
    public static readonly DependencyProperty IsFocusedProperty =
        DependencyProperty.RegisterAttached("IsFocused", typeof(bool), typeof(FocusExtension),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnIsFocusedChanged));

    public static bool GetIsFocused(DependencyObject obj) => (bool)obj.GetValue(IsFocusedProperty);

    public static void SetIsFocused(DependencyObject obj, bool value) => obj.SetValue(IsFocusedProperty, value);

    private static void OnIsFocusedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UIElement element)
        {
            if ((bool)e.NewValue)
            {
                // The reset is queued on the dispatcher so the true value lands first; a later
                // true then counts as a change and focuses again.
                element.Focus();
                // Reset the value back to false to allow re-triggering later
                element.Dispatcher.BeginInvoke(new Action(() => SetIsFocused(element, false)));
            }
            
            // Listen for LostFocus on FrameworkElement to reset the value automatically
            if (element is FrameworkElement fe)
            {
                // Unsubscribe before subscribing so repeated changes never attach the handler
                // twice.
                fe.LostFocus -= OnLostFocus;
                fe.LostFocus += OnLostFocus;
            }
        }
    }

    /// <summary>
    /// Clears the flag when focus leaves, keeping the bound value in step with actual focus.
    /// </summary>
    private static void OnLostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is UIElement ui)
        {
            SetIsFocused(ui, false);
        }
    }
}
