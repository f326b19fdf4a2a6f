/*
 * Animates a small discount icon: each time NudgeKey changes to a positive value while the control
 * is loaded, the icon hops, and while Waiting is true with a positive NudgeKey a corner dot pops
 * in and a looping wiggle starts. The property callbacks and the Loaded handler all lead into
 * PlayHop and UpdateWaiting, and both callbacks return early before Loaded, so Loaded replays the
 * current state. The only shared state is the idle storyboard, which StartIdle replaces and
 * StopIdle tears down, including on Unloaded. When Windows client-area animation is off, the hop
 * is skipped and the dot is shown at full size with no wiggle.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Ralvelia.Views.Components.TaiQuan;

/// <summary>
/// Icon phiếu giảm giá: mỗi lần <see cref="NudgeKey"/> đổi (lớn hơn 0) thì nẩy lên.
/// Khi <see cref="Waiting"/>, icon lắc lư định kỳ và chấm ở góc hiện lên.
/// </summary>
public partial class DiscountNudgeIcon : UserControl
{
    /// <summary>
    /// The callback runs only when the value actually changes, so setting the same key again does
    /// not replay the hop; the key has to move to a new positive value to nudge again.
    /// </summary>
    public static readonly DependencyProperty NudgeKeyProperty = DependencyProperty.Register(
        nameof(NudgeKey),
        typeof(int),
        typeof(DiscountNudgeIcon),
        new PropertyMetadata(0, (d, _) => ((DiscountNudgeIcon)d).OnNudgeKeyChanged()));

    /// <summary>
    /// Every change re-checks the dot and idle loop through UpdateWaiting.
    /// </summary>
    public static readonly DependencyProperty WaitingProperty = DependencyProperty.Register(
        nameof(Waiting),
        typeof(bool),
        typeof(DiscountNudgeIcon),
        new PropertyMetadata(false, (d, _) => ((DiscountNudgeIcon)d).UpdateWaiting()));

    public static readonly DependencyProperty IconSizeProperty = DependencyProperty.Register(
        nameof(IconSize),
        typeof(double),
        typeof(DiscountNudgeIcon),
        new PropertyMetadata(14.0));

    public static readonly DependencyProperty DotRingBrushProperty = DependencyProperty.Register(
        nameof(DotRingBrush),
        typeof(Brush),
        typeof(DiscountNudgeIcon),
        new PropertyMetadata(Brushes.White));

    /// <summary>
    /// Set by StartIdle and cleared by StopIdle; non-null means an idle loop is scheduled or
    /// running on this control.
    /// </summary>
    private Storyboard? _idleStoryboard;

    /// <summary>Khoảng nghỉ trước mỗi lần lắc (chu kỳ ~3s).</summary>
    private const double IdleGapMs = 2600;

    /// <summary>
    /// One idle repeat is 2600 ms of rest plus 420 ms of wiggle, 3020 ms in all.
    /// </summary>
    private const double IdleCycleMs = IdleGapMs + 420;

    /// <summary>
    /// The time at which the hop lands and the twist is back at 0; it is added to the idle start
    /// delay, so the idle storyboard begins 1410 ms after UpdateWaiting, and with its 2600 ms rest
    /// the first wiggle shows at about 4010 ms.
    /// </summary>
    private const double HopTwistMs = 610;

    private const double IdleStartDelayMs = 800;

    public DiscountNudgeIcon()
    {
        InitializeComponent();
        // Changes made before loading are ignored by the callbacks, so Loaded replays them: a
        // positive key hops once, then the dot and idle state are applied.
        Loaded += (_, _) =>
        {
            if (NudgeKey > 0)
                PlayHop();
            UpdateWaiting();
        };
        // Stops and removes the forever-repeating idle storyboard when the control leaves the
        // tree.
        Unloaded += (_, _) => StopIdle();
    }

    public int NudgeKey
    {
        get => (int)GetValue(NudgeKeyProperty);
        set => SetValue(NudgeKeyProperty, value);
    }

    public bool Waiting
    {
        get => (bool)GetValue(WaitingProperty);
        set => SetValue(WaitingProperty, value);
    }

    public double IconSize
    {
        get => (double)GetValue(IconSizeProperty);
        set => SetValue(IconSizeProperty, value);
    }

    public Brush DotRingBrush
    {
        get => (Brush)GetValue(DotRingBrushProperty);
        set => SetValue(DotRingBrushProperty, value);
    }

    /// <summary>
    /// True when Windows client-area animation is turned off; it is read on each call, so a setting
    /// change takes effect at the next hop or Waiting update.
    /// </summary>
    private static bool ReduceMotion => !SystemParameters.ClientAreaAnimation;

    private void OnNudgeKeyChanged()
    {
        // A key of 0 or less never hops, and before Loaded the Loaded handler takes over.
        if (!IsLoaded || NudgeKey <= 0) return;
        PlayHop();
        UpdateWaiting();
    }

    /// <summary>
    /// Builds a keyframe at an absolute time in milliseconds; with no ease it interpolates
    /// linearly.
    /// </summary>
    private static EasingDoubleKeyFrame Kf(double value, double ms, IEasingFunction? ease = null) =>
        new(value, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(ms)), ease);

    private static void Animate(Animatable target, DependencyProperty prop, params EasingDoubleKeyFrame[] frames)
    {
        // FillBehavior.Stop drops the animated value after the last frame, so the property falls
        // back to its local value; BeginAnimation replaces any animation already running on that
        // property.
        var anim = new DoubleAnimationUsingKeyFrames { FillBehavior = FillBehavior.Stop };
        foreach (var f in frames) anim.KeyFrames.Add(f);
        target.BeginAnimation(prop, anim);
    }

    private void PlayHop()
    {
        if (ReduceMotion) return;

        var easeOut = new QuadraticEase { EasingMode = EasingMode.EaseOut };
        var easeIn = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        var settle = new ElasticEase { EasingMode = EasingMode.EaseOut, Oscillations = 1, Springiness = 4 };

        // Y drops 1 px at 110 ms as a crouch, jumps to -8 by 310 ms, hangs until 430 ms, lands at
        // 610 ms and holds until 760 ms.
        Animate(HopTranslate, TranslateTransform.YProperty,
            Kf(0, 0), Kf(1, 110), Kf(-8, 310, easeOut), Kf(-8, 430), Kf(0, HopTwistMs, easeIn), Kf(0, 760));
        // Squash and stretch: at 110 ms Y is 0.75 and X is 1.25, in the air they are 1.12 and
        // 0.88, they return to 1 on landing at 610 ms, squash again at 700 ms, then an elastic
        // ease springs back to 1 by 900 ms.
        Animate(HopScale, ScaleTransform.ScaleYProperty,
            Kf(1, 0), Kf(0.75, 110), Kf(1.12, 310, easeOut), Kf(1.0, HopTwistMs), Kf(0.80, 700), Kf(1.0, 900, settle));
        Animate(HopScale, ScaleTransform.ScaleXProperty,
            Kf(1, 0), Kf(1.25, 110), Kf(0.88, 310, easeOut), Kf(1.0, HopTwistMs), Kf(1.20, 700), Kf(1.0, 900, settle));
        // Tilts -14° at the top of the jump, swings to +10° at 430 ms and straightens on landing.
        Animate(HopRotate, RotateTransform.AngleProperty,
            Kf(0, 0), Kf(0, 110), Kf(-14, 310), Kf(10, 430), Kf(0, HopTwistMs));
    }

    private void UpdateWaiting()
    {
        if (!IsLoaded) return;

        // The dot and idle loop run only while waiting with a positive key; in every other case
        // both are cleared.
        if (!Waiting || NudgeKey <= 0)
        {
            StopIdle();
            // Two frames shrink the dot from its current size by 120 ms, then Stop returns it
            // to the hidden base value set below.
            Animate(DotScale, ScaleTransform.ScaleXProperty, Kf(DotScale.ScaleX, 0), Kf(0, 120));
            Animate(DotScale, ScaleTransform.ScaleYProperty, Kf(DotScale.ScaleY, 0), Kf(0, 120));
            DotScale.ScaleX = DotScale.ScaleY = 0;
            return;
        }

        // With reduced motion the dot appears at full size at once and no idle loop is started.
        if (ReduceMotion)
        {
            // The running animations are cleared first, because an active animation would hide the
            // local value set next.
            DotScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            DotScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            DotScale.ScaleX = DotScale.ScaleY = 1;
            return;
        }

        // The dot stays hidden for 900 ms, overshoots to 1.4 at 1100 ms and settles at 1 at 1180
        // ms; after that, Stop hands over to the base value of 1 set below.
        const double appear = 900;
        Animate(DotScale, ScaleTransform.ScaleXProperty,
            Kf(0, 0), Kf(0, appear), Kf(1.4, appear + 200), Kf(1, appear + 280));
        Animate(DotScale, ScaleTransform.ScaleYProperty,
            Kf(0, 0), Kf(0, appear), Kf(1.4, appear + 200), Kf(1, appear + 280));
        DotScale.ScaleX = DotScale.ScaleY = 1;

        StartIdle();
    }

    private void StartIdle()
    {
        // Stopping first keeps at most one idle storyboard per control when UpdateWaiting runs
        // repeatedly.
        StopIdle();

        var rotate = new DoubleAnimationUsingKeyFrames();
        var translate = new DoubleAnimationUsingKeyFrames();
        // Six matching frames: rest at 0 until 2600 ms, then tilt -12°, +10° and -6° with up to a
        // 2 px lift, and back to 0 at 3020 ms.
        double[] times =
        {
            0, IdleGapMs, IdleGapMs + 90, IdleGapMs + 200, IdleGapMs + 300, IdleCycleMs
        };
        double[] angles =
        {
            0, 0, -12, 10, -6, 0
        };
        double[] ys =
        {
            0, 0, -2, -2, -1, 0
        };

        for (var i = 0; i < times.Length; i++)
        {
            rotate.KeyFrames.Add(new LinearDoubleKeyFrame(
                angles[i],
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(times[i]))));
            translate.KeyFrames.Add(new LinearDoubleKeyFrame(
                ys[i],
                KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(times[i]))));
        }

        Storyboard.SetTarget(rotate, IdleRotate);
        Storyboard.SetTargetProperty(rotate, new PropertyPath(RotateTransform.AngleProperty));
        Storyboard.SetTarget(translate, IdleTranslate);
        Storyboard.SetTargetProperty(translate, new PropertyPath(TranslateTransform.YProperty));

        _idleStoryboard = new Storyboard
        {
            BeginTime = TimeSpan.FromMilliseconds(IdleStartDelayMs + HopTwistMs),
            RepeatBehavior = RepeatBehavior.Forever
        };
        _idleStoryboard.Children.Add(rotate);
        _idleStoryboard.Children.Add(translate);
        // Starting with isControllable set to true lets StopIdle later stop and remove it through
        // this control.
        _idleStoryboard.Begin(this, true);
    }

    private void StopIdle()
    {
        // Stop and Remove end the clocks so the transforms lose their animated values; the angle
        // and offset are then reset to 0 directly.
        if (_idleStoryboard is not null)
        {
            _idleStoryboard.Stop(this);
            _idleStoryboard.Remove(this);
            _idleStoryboard = null;
        }

        IdleRotate.Angle = 0;
        IdleTranslate.Y = 0;
    }
}
