/*
 * A count badge that plays a scale "pop" when it loads and whenever its NudgeKey value changes.
 * Count and RingBrush are plain dependency properties for the XAML to bind to and display.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ralvelia.Views.Components.TaiQuan;

/// <summary>
/// Viên số km (badge count) có hiệu ứng mở rộng nhẹ khi <see cref="NudgeKeyProperty"/> đổi.
/// </summary>
public partial class DiscountNudgeCountPill : UserControl
{
    /// <summary>
    /// The callback runs only when the value actually changes, so a caller must give NudgeKey a
    /// different number, for example by incrementing it, to replay the pop.
    /// </summary>
    public static readonly DependencyProperty NudgeKeyProperty =
        DependencyProperty.Register(
            nameof(NudgeKey),
            typeof(int),
            typeof(DiscountNudgeCountPill),
            new PropertyMetadata(0, (d, _) => ((DiscountNudgeCountPill)d).PlayPop()));

    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(nameof(Count), typeof(int), typeof(DiscountNudgeCountPill),
            new PropertyMetadata(0));

    public static readonly DependencyProperty RingBrushProperty =
        DependencyProperty.Register(nameof(RingBrush), typeof(Brush), typeof(DiscountNudgeCountPill),
            new PropertyMetadata(Brushes.White));

    public int NudgeKey
    {
        get => (int)GetValue(NudgeKeyProperty);
        set => SetValue(NudgeKeyProperty, value);
    }

    public int Count
    {
        get => (int)GetValue(CountProperty);
        set => SetValue(CountProperty, value);
    }

    public Brush RingBrush
    {
        get => (Brush)GetValue(RingBrushProperty);
        set => SetValue(RingBrushProperty, value);
    }

    public DiscountNudgeCountPill()
    {
        InitializeComponent();
        Loaded += (_, _) => PlayPop();
    }

    private void PlayPop()
    {
        // The callback can fire before the control is loaded; in that case the Loaded handler
        // plays the pop later.
        if (!IsLoaded) return;
        // When client-area animations are turned off, any running animation is removed
        // (BeginAnimation with null) and the scale is set back to 1, so the pill shows with no
        // motion.
        if (!SystemParameters.ClientAreaAnimation)
        {
            PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            PillScale.ScaleX = PillScale.ScaleY = 1;
            return;
        }

        // The scale holds at 0 for 520 ms, which hides the pill, then eases to 1 by 860 ms with a
        // BackEase overshoot. HoldEnd keeps it at 1 afterwards, and using the same animation on X
        // and Y keeps the scaling even.
        var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.HoldEnd };
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
        anim.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(520))));
        anim.KeyFrames.Add(new EasingDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(860)),
            new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 }));
        PillScale.BeginAnimation(ScaleTransform.ScaleXProperty, anim);
        PillScale.BeginAnimation(ScaleTransform.ScaleYProperty, anim);
    }
}
