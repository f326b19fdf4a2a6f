// Stand-in for the MaterialDesignThemes.Wpf package (not served by the registry): only the members this program calls.
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MaterialDesignThemes.Wpf;

/// <summary>
/// A time typed into a text box ("14:30", "2:30 PM"). The typed time keeps the date of the
/// current <see cref="SelectedTime"/> (today when there is none); an empty box clears it.
/// </summary>
[TemplatePart(Name = TextBoxPartName, Type = typeof(TextBox))]
public class TimePicker : Control
{
    private const string TextBoxPartName = "PART_TextBox";

    private static readonly string[] Formats =
        ["H:mm", "HH:mm", "H:mm:ss", "HH:mm:ss", "h:mm tt", "h:mmtt", "h:mm:ss tt", "H.mm", "HHmm"];

    private TextBox? _textBox;

    public static readonly DependencyProperty SelectedTimeProperty = DependencyProperty.Register(
        nameof(SelectedTime), typeof(DateTime?), typeof(TimePicker),
        new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedTimeChanged));

    public static readonly DependencyProperty Is24HoursProperty = DependencyProperty.Register(
        nameof(Is24Hours), typeof(bool), typeof(TimePicker),
        new FrameworkPropertyMetadata(false, (d, _) => ((TimePicker)d).ShowSelectedTime()));

    public static readonly RoutedEvent SelectedTimeChangedEvent = EventManager.RegisterRoutedEvent(
        nameof(SelectedTimeChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<DateTime?>), typeof(TimePicker));

    static TimePicker()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(TimePicker), new FrameworkPropertyMetadata(typeof(TimePicker)));
    }

    public DateTime? SelectedTime
    {
        get => (DateTime?)GetValue(SelectedTimeProperty);
        set => SetValue(SelectedTimeProperty, value);
    }

    public bool Is24Hours
    {
        get => (bool)GetValue(Is24HoursProperty);
        set => SetValue(Is24HoursProperty, value);
    }

    public event RoutedPropertyChangedEventHandler<DateTime?> SelectedTimeChanged
    {
        add => AddHandler(SelectedTimeChangedEvent, value);
        remove => RemoveHandler(SelectedTimeChangedEvent, value);
    }

    /// <summary>
    /// The MaterialDesignThemes TimePicker also opens a clock popup from a button in its template.
    /// This stub hooks only PART_TextBox, so a time can only be typed, then committed with Enter or
    /// by leaving the box.
    /// </summary>
    public override void OnApplyTemplate()
    {
        if (_textBox != null)
        {
            _textBox.LostKeyboardFocus -= OnTextBoxLostFocus;
            _textBox.KeyDown -= OnTextBoxKeyDown;
        }
        base.OnApplyTemplate();
        _textBox = GetTemplateChild(TextBoxPartName) as TextBox;
        if (_textBox != null)
        {
            _textBox.LostKeyboardFocus += OnTextBoxLostFocus;
            _textBox.KeyDown += OnTextBoxKeyDown;
        }
        ShowSelectedTime();
    }

    private static void OnSelectedTimeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var picker = (TimePicker)d;
        picker.ShowSelectedTime();
        picker.RaiseEvent(new RoutedPropertyChangedEventArgs<DateTime?>(
            (DateTime?)e.OldValue, (DateTime?)e.NewValue, SelectedTimeChangedEvent));
    }

    private void OnTextBoxLostFocus(object sender, KeyboardFocusChangedEventArgs e) => CommitText();

    private void OnTextBoxKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        CommitText();
        e.Handled = true;
    }

    private void CommitText()
    {
        if (_textBox == null) return;
        var text = _textBox.Text.Trim();
        if (text.Length == 0)
        {
            SetCurrentValue(SelectedTimeProperty, null);
            return;
        }
        if (TryParseTime(text, out var time))
        {
            var day = (SelectedTime ?? DateTime.Today).Date;
            SetCurrentValue(SelectedTimeProperty, day + time);
        }
        // The box shows the selected time again, normalised, or as it was when the text was not a time.
        ShowSelectedTime();
    }

    private static bool TryParseTime(string text, out TimeSpan time)
    {
        foreach (var culture in new[] { CultureInfo.CurrentCulture, CultureInfo.InvariantCulture })
        {
            if (DateTime.TryParseExact(text, Formats, culture, DateTimeStyles.NoCurrentDateDefault, out var parsed))
            {
                time = parsed.TimeOfDay;
                return true;
            }
        }
        time = default;
        return false;
    }

    private void ShowSelectedTime()
    {
        if (_textBox == null) return;
        _textBox.Text = SelectedTime is { } value
            ? value.ToString(Is24Hours ? "HH:mm" : "h:mm tt", CultureInfo.CurrentCulture)
            : string.Empty;
    }
}
