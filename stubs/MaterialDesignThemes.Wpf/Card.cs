// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Windows;
using System.Windows.Controls;

namespace MaterialDesignThemes.Wpf;

/// <summary>Content on a raised, rounded white surface (look in Themes/Generic.xaml).</summary>
public class Card : ContentControl
{
    static Card()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Card), new FrameworkPropertyMetadata(typeof(Card)));
    }
}
