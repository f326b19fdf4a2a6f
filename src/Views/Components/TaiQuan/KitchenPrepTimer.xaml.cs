/*
 * Shows how long an order has been in the kitchen since KitchenAcceptTime, as elapsed time, a
 * status label, a colour tone and a progress rail. Setting the property redraws at once through
 * its change callback. After that, a one-second DispatcherTimer redraws while the control is
 * loaded. UpdateDisplay collapses the whole border when no time is set. Otherwise it picks one of
 * three shared tones by elapsed minutes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ralvelia.Views.Components.TaiQuan;

public partial class KitchenPrepTimer : UserControl
{
    /// <summary>
    /// Elapsed minutes at or above WarningMinutes switch to the warning tone, and at or above
    /// LateMinutes to the late tone. LateMinutes is also the full length of the progress rail.
    /// </summary>
    private const int WarningMinutes = 15;
    private const int LateMinutes = 30;

    /// <summary>
    /// The callback redraws immediately, so a newly assigned accept time appears without waiting
    /// for the next tick.
    /// </summary>
    public static readonly DependencyProperty KitchenAcceptTimeProperty =
        DependencyProperty.Register(
            nameof(KitchenAcceptTime),
            typeof(DateTime?),
            typeof(KitchenPrepTimer),
            new PropertyMetadata(null, static (d, _) => ((KitchenPrepTimer)d).UpdateDisplay()));

    private readonly DispatcherTimer _timer;

    public DateTime? KitchenAcceptTime
    {
        get => (DateTime?)GetValue(KitchenAcceptTimeProperty);
        set => SetValue(KitchenAcceptTimeProperty, value);
    }

    public KitchenPrepTimer()
    {
        InitializeComponent();

        _timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        _timer.Tick += (_, _) => UpdateDisplay();

        // The timer runs only between Loaded and Unloaded and restarts if the control is loaded
        // again.
        Loaded += (_, _) =>
        {
            UpdateDisplay();
            _timer.Start();
        };
        Unloaded += (_, _) => _timer.Stop();
    }

    private void UpdateDisplay()
    {
        var acceptTime = KitchenAcceptTime;
        if (!acceptTime.HasValue)
        {
            TimerBorder.Visibility = Visibility.Collapsed;
            return;
        }

        TimerBorder.Visibility = Visibility.Visible;
        // UTC values are converted so both sides of the subtraction use local time; Local and
        // Unspecified values are used as they are.
        var localAcceptTime = acceptTime.Value.Kind == DateTimeKind.Utc
            ? acceptTime.Value.ToLocalTime()
            : acceptTime.Value;
        // The value is truncated to whole seconds and clamped at zero, so an accept time in the
        // future shows 00:00.
        var elapsedSeconds = Math.Max(0, (long)(DateTime.Now - localAcceptTime).TotalSeconds);
        var elapsedMinutes = elapsedSeconds / 60d;
        // Example: 899 s is 14.98 min (normal), 900 s is 15.0 (warning), 1800 s is 30.0 (late).
        var tone = elapsedMinutes >= LateMinutes
            ? LateTone
            : elapsedMinutes >= WarningMinutes
                ? WarningTone
                : NormalTone;

        TimerText.Text = FormatElapsed(elapsedSeconds);
        StatusText.Text = tone.Label;
        TimerText.Foreground = tone.Foreground;
        StatusText.Foreground = tone.Foreground;
        TimerIcon.Foreground = tone.Foreground;
        ProgressRail.Background = tone.Foreground;
        TimerBorder.Background = tone.Background;
        // At 15 minutes the scale is 0.5. From 30 minutes on it stays at 1.
        ProgressScale.ScaleX = Math.Min(1, elapsedMinutes / LateMinutes);
    }

    /// <summary>
    /// Example: 3725 gives 1:02:05 and 125 gives 02:05. Hours are shown only when non-zero and are
    /// not zero-padded.
    /// </summary>
    private static string FormatElapsed(long totalSeconds)
    {
        var hours = totalSeconds / 3600;
        var minutes = (totalSeconds % 3600) / 60;
        var seconds = totalSeconds % 60;

        return hours > 0
            ? $"{hours}:{minutes:00}:{seconds:00}"
            : $"{minutes:00}:{seconds:00}";
    }

    private static readonly Tone NormalTone = new("Đang làm", CreateBrush("#1E7B4F"), CreateBrush("#EEF7F1"));
    private static readonly Tone WarningTone = new("Hơn 15 phút", CreateBrush("#A15C00"), CreateBrush("#FFF5E3"));
    private static readonly Tone LateTone = new("Quá 30 phút", CreateBrush("#B42318"), CreateBrush("#FDEEEC"));

    private sealed record Tone(string Label, Brush Foreground, Brush Background);

    private static Brush CreateBrush(string hex)
    {
        // Freezing makes the brush unmodifiable, so one static instance can be shared by every
        // timer.
        var brush = (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
        brush.Freeze();
        return brush;
    }
}
