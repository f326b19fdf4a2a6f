// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

/// <summary>What the clock shows next after an hour is picked.</summary>
public enum ClockDisplayAutomation
{
    /// <summary>It stays on the hours.</summary>
    None,
    /// <summary>It moves on to the minutes.</summary>
    ToMinutesOnly
}

/// <summary>One number on the clock's dial; checked when it is the hour or minute of the clock's Time.</summary>
public class ClockItemButton : ToggleButton
{
    static ClockItemButton()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(ClockItemButton), new FrameworkPropertyMetadata(typeof(ClockItemButton)));
    }

    internal int Value { get; init; }
}

/// <summary>
/// A dial clock editing the time of day of <see cref="Time"/> (its date is kept): a read-out of
/// hour and minute above a dial of hours or of minutes. Clicking the read-out's hour or minute
/// switches the dial; the minute dial also takes a click anywhere on its face.
/// </summary>
[TemplatePart(Name = HourReadOutPartName, Type = typeof(Grid))]
[TemplatePart(Name = MinuteReadOutPartName, Type = typeof(Grid))]
[TemplatePart(Name = HoursCanvasPartName, Type = typeof(Canvas))]
[TemplatePart(Name = MinutesCanvasPartName, Type = typeof(Canvas))]
public class Clock : Control
{
    private const string HourReadOutPartName = "PART_HourReadOut";
    private const string MinuteReadOutPartName = "PART_MinuteReadOut";
    private const string HoursCanvasPartName = "PART_HoursCanvas";
    private const string MinutesCanvasPartName = "PART_MinutesCanvas";

    // The dial is drawn on a square of this side (the template scales it to fit).
    internal const double DialSide = 240;
    private const double ButtonSide = 32;
    private const double OuterRadius = 100;
    private const double InnerRadius = 66;

    private Grid? _hourReadOut;
    private Grid? _minuteReadOut;
    private Canvas? _hoursCanvas;
    private Canvas? _minutesCanvas;

    public static readonly DependencyProperty TimeProperty = DependencyProperty.Register(
        nameof(Time), typeof(DateTime), typeof(Clock),
        new FrameworkPropertyMetadata(DateTime.MinValue, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
            (d, _) => ((Clock)d).UpdateFromTime()));

    public static readonly DependencyProperty Is24HoursProperty = DependencyProperty.Register(
        nameof(Is24Hours), typeof(bool), typeof(Clock),
        new FrameworkPropertyMetadata(false, (d, _) => ((Clock)d).BuildDials()));

    public static readonly DependencyProperty DisplayAutomationProperty = DependencyProperty.Register(
        nameof(DisplayAutomation), typeof(ClockDisplayAutomation), typeof(Clock),
        new FrameworkPropertyMetadata(ClockDisplayAutomation.None));

    public static readonly DependencyProperty CornerRadiusProperty = DependencyProperty.Register(
        nameof(CornerRadius), typeof(CornerRadius), typeof(Clock), new FrameworkPropertyMetadata(default(CornerRadius)));

    private static readonly DependencyPropertyKey HourTextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(HourText), typeof(string), typeof(Clock), new PropertyMetadata("00"));
    public static readonly DependencyProperty HourTextProperty = HourTextPropertyKey.DependencyProperty;

    private static readonly DependencyPropertyKey MinuteTextPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(MinuteText), typeof(string), typeof(Clock), new PropertyMetadata("00"));
    public static readonly DependencyProperty MinuteTextProperty = MinuteTextPropertyKey.DependencyProperty;

    /// <summary>
    /// This stub tracks only hours or minutes through a read-only flag that only its own clicks
    /// change, whereas MaterialDesign's Clock has a settable DisplayMode that also offers a seconds
    /// dial.
    /// </summary>
    private static readonly DependencyPropertyKey IsShowingMinutesPropertyKey = DependencyProperty.RegisterReadOnly(
        nameof(IsShowingMinutes), typeof(bool), typeof(Clock), new PropertyMetadata(false));
    public static readonly DependencyProperty IsShowingMinutesProperty = IsShowingMinutesPropertyKey.DependencyProperty;

    static Clock()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(Clock), new FrameworkPropertyMetadata(typeof(Clock)));
    }

    public DateTime Time
    {
        get => (DateTime)GetValue(TimeProperty);
        set => SetValue(TimeProperty, value);
    }

    public bool Is24Hours
    {
        get => (bool)GetValue(Is24HoursProperty);
        set => SetValue(Is24HoursProperty, value);
    }

    public ClockDisplayAutomation DisplayAutomation
    {
        get => (ClockDisplayAutomation)GetValue(DisplayAutomationProperty);
        set => SetValue(DisplayAutomationProperty, value);
    }

    public CornerRadius CornerRadius
    {
        get => (CornerRadius)GetValue(CornerRadiusProperty);
        set => SetValue(CornerRadiusProperty, value);
    }

    /// <summary>The read-out's hour, e.g. "09" (24 hours) or "9" (12 hours).</summary>
    public string HourText => (string)GetValue(HourTextProperty);

    public string MinuteText => (string)GetValue(MinuteTextProperty);

    /// <summary>True while the dial shows minutes, false while it shows hours.</summary>
    public bool IsShowingMinutes => (bool)GetValue(IsShowingMinutesProperty);

    public override void OnApplyTemplate()
    {
        if (_hourReadOut != null) _hourReadOut.MouseLeftButtonUp -= OnHourReadOutClicked;
        if (_minuteReadOut != null) _minuteReadOut.MouseLeftButtonUp -= OnMinuteReadOutClicked;
        if (_minutesCanvas != null) _minutesCanvas.MouseLeftButtonUp -= OnMinuteFaceClicked;
        base.OnApplyTemplate();

        _hourReadOut = GetTemplateChild(HourReadOutPartName) as Grid;
        _minuteReadOut = GetTemplateChild(MinuteReadOutPartName) as Grid;
        _hoursCanvas = GetTemplateChild(HoursCanvasPartName) as Canvas;
        _minutesCanvas = GetTemplateChild(MinutesCanvasPartName) as Canvas;

        if (_hourReadOut != null) _hourReadOut.MouseLeftButtonUp += OnHourReadOutClicked;
        if (_minuteReadOut != null) _minuteReadOut.MouseLeftButtonUp += OnMinuteReadOutClicked;
        if (_minutesCanvas != null) _minutesCanvas.MouseLeftButtonUp += OnMinuteFaceClicked;
        BuildDials();
    }

    private void BuildDials()
    {
        if (_hoursCanvas != null)
        {
            _hoursCanvas.Children.Clear();
            // Outer ring 1–12 with 12 on top; with 24 hours an inner ring 13–23 with 00 on top.
            for (var h = 1; h <= 12; h++)
                AddButton(_hoursCanvas, h, h.ToString(), h * 30, OuterRadius, OnHourClicked);
            if (Is24Hours)
            {
                for (var h = 13; h <= 24; h++)
                    AddButton(_hoursCanvas, h % 24, (h % 24).ToString("00"), (h - 12) * 30, InnerRadius, OnHourClicked);
            }
        }
        if (_minutesCanvas != null)
        {
            _minutesCanvas.Children.Clear();
            for (var m = 0; m < 60; m += 5)
                AddButton(_minutesCanvas, m, m.ToString("00"), m * 6, OuterRadius, OnMinuteClicked);
        }
        UpdateFromTime();
    }

    private static void AddButton(Canvas canvas, int value, string text, double angleDegrees, double radius, RoutedEventHandler onClick)
    {
        var angle = angleDegrees * Math.PI / 180;
        var button = new ClockItemButton { Value = value, Content = text, Width = ButtonSide, Height = ButtonSide };
        Canvas.SetLeft(button, DialSide / 2 + radius * Math.Sin(angle) - ButtonSide / 2);
        Canvas.SetTop(button, DialSide / 2 - radius * Math.Cos(angle) - ButtonSide / 2);
        button.Click += onClick;
        canvas.Children.Add(button);
    }

    private void OnHourClicked(object sender, RoutedEventArgs e)
    {
        // This stub has no AM/PM switch, so on a 12-hour dial a click cannot move Time into the
        // other half of the day; MaterialDesign's Clock has post-meridiem toggles for that.
        var hour = ((ClockItemButton)sender).Value;
        // With 12 hours the picked hour stays in the current half of the day.
        if (!Is24Hours) hour = hour % 12 + (Time.Hour >= 12 ? 12 : 0);
        SetTimeOfDay(hour, Time.Minute);
        if (DisplayAutomation == ClockDisplayAutomation.ToMinutesOnly)
            SetValue(IsShowingMinutesPropertyKey, true);
    }

    private void OnMinuteClicked(object sender, RoutedEventArgs e)
    {
        SetTimeOfDay(Time.Hour, ((ClockItemButton)sender).Value);
        e.Handled = true;
    }

    private void OnMinuteFaceClicked(object sender, MouseButtonEventArgs e)
    {
        if (e.Handled || _minutesCanvas == null) return;
        var p = e.GetPosition(_minutesCanvas);
        var dx = p.X - DialSide / 2;
        var dy = DialSide / 2 - p.Y;
        var degrees = (Math.Atan2(dx, dy) * 180 / Math.PI + 360) % 360;
        SetTimeOfDay(Time.Hour, (int)Math.Round(degrees / 6) % 60);
    }

    private void OnHourReadOutClicked(object sender, MouseButtonEventArgs e) => SetValue(IsShowingMinutesPropertyKey, false);

    private void OnMinuteReadOutClicked(object sender, MouseButtonEventArgs e) => SetValue(IsShowingMinutesPropertyKey, true);

    private void SetTimeOfDay(int hour, int minute)
    {
        var t = Time;
        SetCurrentValue(TimeProperty, new DateTime(t.Year, t.Month, t.Day, hour, minute, 0, t.Kind));
        // A click toggles the button; its checked state follows Time instead.
        UpdateFromTime();
    }

    private void UpdateFromTime()
    {
        var t = Time;
        SetValue(HourTextPropertyKey, Is24Hours ? t.Hour.ToString("00") : (t.Hour % 12 == 0 ? 12 : t.Hour % 12).ToString());
        SetValue(MinuteTextPropertyKey, t.Minute.ToString("00"));
        var hourOnDial = Is24Hours ? t.Hour : t.Hour % 12;
        if (_hoursCanvas != null)
            foreach (var b in _hoursCanvas.Children.OfType<ClockItemButton>())
                b.IsChecked = (Is24Hours ? b.Value : b.Value % 12) == hourOnDial;
        if (_minutesCanvas != null)
            foreach (var b in _minutesCanvas.Children.OfType<ClockItemButton>())
                b.IsChecked = b.Value == t.Minute;
    }
}
