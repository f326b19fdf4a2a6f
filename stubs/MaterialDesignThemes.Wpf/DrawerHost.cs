// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

/// <summary>Its content, with a left drawer that slides over it while <see cref="IsLeftDrawerOpen"/>; a click on the shade closes it.</summary>
[TemplatePart(Name = ShadePartName, Type = typeof(FrameworkElement))]
public class DrawerHost : ContentControl
{
    private const string ShadePartName = "PART_Shade";

    private FrameworkElement? _shade;

    public static readonly DependencyProperty IsLeftDrawerOpenProperty = DependencyProperty.Register(
        nameof(IsLeftDrawerOpen), typeof(bool), typeof(DrawerHost),
        new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty LeftDrawerContentProperty = DependencyProperty.Register(
        nameof(LeftDrawerContent), typeof(object), typeof(DrawerHost));

    static DrawerHost()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(DrawerHost), new FrameworkPropertyMetadata(typeof(DrawerHost)));
    }

    public bool IsLeftDrawerOpen
    {
        get => (bool)GetValue(IsLeftDrawerOpenProperty);
        set => SetValue(IsLeftDrawerOpenProperty, value);
    }

    public object? LeftDrawerContent
    {
        get => GetValue(LeftDrawerContentProperty);
        set => SetValue(LeftDrawerContentProperty, value);
    }

    public override void OnApplyTemplate()
    {
        if (_shade != null) _shade.MouseLeftButtonUp -= OnShadeClicked;
        base.OnApplyTemplate();
        _shade = GetTemplateChild(ShadePartName) as FrameworkElement;
        if (_shade != null) _shade.MouseLeftButtonUp += OnShadeClicked;
    }

    private void OnShadeClicked(object sender, MouseButtonEventArgs e)
    {
        SetCurrentValue(IsLeftDrawerOpenProperty, false);
        e.Handled = true;
    }
}
