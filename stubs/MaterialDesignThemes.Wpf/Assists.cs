// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace MaterialDesignThemes.Wpf;

/// <summary>A placeholder hint shown inside an empty TextBox.</summary>
public static class HintAssist
{
    public static readonly DependencyProperty HintProperty = DependencyProperty.RegisterAttached(
        "Hint", typeof(object), typeof(HintAssist), new FrameworkPropertyMetadata(null, OnHintChanged));

    public static readonly DependencyProperty ForegroundProperty = DependencyProperty.RegisterAttached(
        "Foreground", typeof(Brush), typeof(HintAssist), new FrameworkPropertyMetadata(Brushes.Gray, OnHintChanged));

    private static readonly DependencyProperty AdornerProperty = DependencyProperty.RegisterAttached(
        "Adorner", typeof(HintAdorner), typeof(HintAssist));

    private static readonly DependencyProperty HookedProperty = DependencyProperty.RegisterAttached(
        "Hooked", typeof(bool), typeof(HintAssist));

    public static object? GetHint(DependencyObject element) => element.GetValue(HintProperty);
    public static void SetHint(DependencyObject element, object? value) => element.SetValue(HintProperty, value);

    public static Brush GetForeground(DependencyObject element) => (Brush)element.GetValue(ForegroundProperty);
    public static void SetForeground(DependencyObject element, Brush value) => element.SetValue(ForegroundProperty, value);

    /// <summary>
    /// Unlike MaterialDesignThemes, where the hint is drawn by the package's own field templates,
    /// this stub puts an adorner over any TextBox whatever its style. It ignores the hint on every
    /// other control, such as a ComboBox or PasswordBox.
    /// </summary>
    private static void OnHintChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not TextBox box) return;
        if (box.GetValue(AdornerProperty) is HintAdorner existing)
        {
            existing.Refresh();
            return;
        }
        if ((bool)box.GetValue(HookedProperty)) return;
        box.SetValue(HookedProperty, true);
        box.TextChanged += (_, _) => (box.GetValue(AdornerProperty) as HintAdorner)?.Refresh();
        // Also on every later load: the adorner layer may not exist yet (e.g. in a popup not yet shown).
        box.Loaded += (_, _) => Attach(box);
        if (box.IsLoaded) Attach(box);
    }

    private static void Attach(TextBox box)
    {
        if (box.GetValue(AdornerProperty) is HintAdorner) return;
        var layer = AdornerLayer.GetAdornerLayer(box);
        if (layer == null) return;
        var adorner = new HintAdorner(box);
        layer.Add(adorner);
        box.SetValue(AdornerProperty, adorner);
        adorner.Refresh();
    }

    private sealed class HintAdorner : Adorner
    {
        private readonly TextBox _box;
        private readonly TextBlock _text = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };

        public HintAdorner(TextBox box) : base(box)
        {
            _box = box;
            IsHitTestVisible = false;
            AddVisualChild(_text);
        }

        public void Refresh()
        {
            _text.Text = GetHint(_box)?.ToString() ?? string.Empty;
            _text.Foreground = GetForeground(_box);
            _text.FontSize = _box.FontSize;
            _text.FontFamily = _box.FontFamily;
            Visibility = string.IsNullOrEmpty(_box.Text) && _text.Text.Length > 0 ? Visibility.Visible : Visibility.Hidden;
        }

        protected override int VisualChildrenCount => 1;

        protected override Visual GetVisualChild(int index) => _text;

        protected override Size MeasureOverride(Size constraint)
        {
            _text.Measure(constraint);
            return AdornedElement.RenderSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            // Where the TextBox draws its own text: inside its border and padding, plus the caret gap.
            var left = _box.BorderThickness.Left + _box.Padding.Left + 2;
            var top = _box.BorderThickness.Top + _box.Padding.Top;
            var width = Math.Max(0, finalSize.Width - left - _box.BorderThickness.Right - _box.Padding.Right);
            var height = Math.Max(0, finalSize.Height - top - _box.BorderThickness.Bottom - _box.Padding.Bottom);
            _text.Arrange(new Rect(left, top, width, height));
            return finalSize;
        }
    }
}

/// <summary>Text field chrome. The underline of a plain TextBox is its border, so the brush goes there.</summary>
public static class TextFieldAssist
{
    public static readonly DependencyProperty UnderlineBrushProperty = DependencyProperty.RegisterAttached(
        "UnderlineBrush", typeof(Brush), typeof(TextFieldAssist),
        new FrameworkPropertyMetadata(null, (d, e) =>
        {
            // Here the brush is written straight into BorderBrush. In MaterialDesignThemes,
            // UnderlineBrush is only read by the package's text field templates, and BorderBrush
            // is left alone.
            if (d is Control control) control.BorderBrush = (Brush?)e.NewValue;
        }));

    public static Brush? GetUnderlineBrush(DependencyObject element) => (Brush?)element.GetValue(UnderlineBrushProperty);
    public static void SetUnderlineBrush(DependencyObject element, Brush? value) => element.SetValue(UnderlineBrushProperty, value);
}

/// <summary>
/// Rounded buttons. The MaterialDesign*Button styles bind their border to <c>CornerRadius</c>; any
/// other button gets it on the Border at the root of its template once that is built.
/// </summary>
public static class ButtonAssist
{
    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.RegisterAttached(
        "CornerRadius", typeof(CornerRadius), typeof(ButtonAssist),
        new FrameworkPropertyMetadata(new CornerRadius(4), OnCornerRadiusChanged));

    public static CornerRadius GetCornerRadius(DependencyObject element) => (CornerRadius)element.GetValue(CornerRadiusProperty);
    public static void SetCornerRadius(DependencyObject element, CornerRadius value) => element.SetValue(CornerRadiusProperty, value);

    private static void OnCornerRadiusChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not Control control) return;
        if (control.IsLoaded) Apply(control);
        else control.Loaded += (_, _) => Apply(control);
    }

    private static void Apply(Control control)
    {
        if (VisualTreeHelper.GetChildrenCount(control) > 0 && VisualTreeHelper.GetChild(control, 0) is Border border)
            border.CornerRadius = GetCornerRadius(control);
    }
}
