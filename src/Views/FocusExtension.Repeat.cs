using System.Windows;
using System.Windows.Controls;

namespace Ralvelia.Views;

/// <summary>
/// Attached bool that focuses its element when set to true. It binds two-way by default, so a
/// view-model property can move keyboard focus.
/// </summary>
public static class FocusExtension
{
    public static readonly DependencyProperty IsFocusedProperty = DependencyProperty.RegisterAttached(
        "IsFocused", 
        typeof(bool), 
        typeof(FocusExtension), 
        new FrameworkPropertyMetadata(
            false, 
            FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, 
            OnIsFocusedChanged));

    public static bool GetIsFocused(DependencyObject obj) => (bool)obj.GetValue(IsFocusedProperty);
    public static void SetIsFocused(DependencyObject obj, bool value) => obj.SetValue(IsFocusedProperty, value);

    private static void OnIsFocusedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is UIElement element)
        {
            if ((bool)e.NewValue)
            {
                element.Focus();
                // Reset value back to false so it can be triggered again
                element.Dispatcher.BeginInvoke(new Action(() => SetIsFocused(element, false)));
            }

            if (element is FrameworkElement frameworkElement)
            {
                // Removing before adding keeps a single LostFocus handler however often the value
                // changes.
                frameworkElement.LostFocus -= OnLostFocus;
                frameworkElement.LostFocus += OnLostFocus;
            }
        }
    }

    /// <summary>
    /// Clears the flag when focus leaves, so a later true is a real change and focuses again.
    /// </summary>
    private static void OnLostFocus(object sender, RoutedEventArgs e)
    {
        SetIsFocused((UIElement)sender, false);
    }
}
