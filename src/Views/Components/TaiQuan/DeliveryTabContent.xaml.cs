/*
 * Code-behind for a delivery tab. Clicking the address field runs the view model's location
 * command. Clicking the expected-delivery field builds a date-and-time dialog in code, shows it
 * through the Material Design DialogHost, and writes the confirmed value back to the view model.
 * The control follows whichever TaiQuanPageVM is its DataContext, so that a raised
 * ShouldFocusShippingFee flag moves focus to the shipping cost box. The dialog pairs a Calendar
 * with a Clock; picking a day copies it into the clock's date, and the value is clamped to the
 * view model's min and max selectable dates both before and after the dialog. Static brushes and
 * visual-tree walkers restyle the clock's template once it has loaded.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Ralvelia.ViewModels.PageViewModels;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Components.TaiQuan;

public partial class DeliveryTabContent : UserControl
{
    /// <summary>
    /// Null whenever the DataContext is not a TaiQuanPageVM, so every handler that uses it checks
    /// for null first.
    /// </summary>
    private TaiQuanPageVM ViewModel => DataContext as TaiQuanPageVM;
    /// <summary>
    /// Remembers the view model whose PropertyChanged is hooked, so that handler can be removed
    /// when the DataContext changes and an old view model no longer drives focus on this control.
    /// </summary>
    private TaiQuanPageVM _subscribedVm;
    private const double DialogMinWidth = 600;
    private const double ClockSide = 280;
    /// <summary>
    /// Static brushes, shared by every instance of this control, used to paint the dialog panel and
    /// to restyle the clock's template.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush PanelDarkBg = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#202550")!);
    private static readonly System.Windows.Media.SolidColorBrush PanelForeground = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#E8EDFF")!);
    private static readonly System.Windows.Media.SolidColorBrush CalendarHeaderBg = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2B2F66")!);
    private static readonly System.Windows.Media.SolidColorBrush CalendarHeaderFg = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#F3F6FF")!);
    private static readonly System.Windows.Media.SolidColorBrush ClockSelectionFill = new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6E82F8")!);

    public DeliveryTabContent()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Unhook the previous view model first; without this, each DataContext swap would leave
        // one more live handler attached.
        if (_subscribedVm != null) { _subscribedVm.PropertyChanged -= Vm_PropertyChanged; _subscribedVm = null; }
        if (e.NewValue is TaiQuanPageVM vm) { _subscribedVm = vm; vm.PropertyChanged += Vm_PropertyChanged; }
    }

    private void Vm_PropertyChanged(object sender, PropertyChangedEventArgs e)
    {
        // Acts only when the flag turns true on the subscribed view model. The flag is reset to
        // false straight away, so the view model can set it to true again and raise a fresh
        // change.
        if (e.PropertyName == nameof(TaiQuanPageVM.ShouldFocusShippingFee) && _subscribedVm?.ShouldFocusShippingFee == true)
        {
            _subscribedVm.ShouldFocusShippingFee = false;
            // Focus is queued at Input priority rather than applied at once, so it runs after the
            // current property change has finished processing. Focusing, then selecting all the
            // text, lets the user type over the existing fee.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
            {
                ShippingCostTextBox.Focus();
                Keyboard.Focus(ShippingCostTextBox);
                ShippingCostTextBox.SelectAll();
            }));
        }
    }

    private void AddressField_Click(object sender, MouseButtonEventArgs e)
    {
        if (ViewModel == null) return;
        ViewModel.OpenSelectLocationCommand.Execute(null);
    }
    private async void ExpectedDeliveryField_Click(object sender, MouseButtonEventArgs e)
    {
        // Marked handled before the await, because the routed event has already finished by the
        // time the dialog closes.
        e.Handled = true;
        if (ViewModel == null) return;

        await OpenExpectedDeliveryDateTimeDialogAsync();
    }

    /// <summary>
    /// Writes the primary-hue brushes into the clock's own resource dictionary, so template lookups
    /// of these keys inside this clock resolve here instead of to the application theme.
    /// </summary>
    private static void MergeDeliveryClockThemeResources(Clock clock)
    {
        clock.Resources["PrimaryHueMidBrush"] = ClockSelectionFill;
        clock.Resources["PrimaryHueMidForegroundBrush"] = Brushes.White;
        clock.Resources["PrimaryHueDarkBrush"] = PanelDarkBg;
        clock.Resources["PrimaryHueLightBrush"] = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#2B3555")!);
    }

    /// <summary>
    /// Restyles the clock's template after it has been built. ApplyTemplate is called first so that
    /// FindName and the visual-tree walks can reach the template's parts.
    /// </summary>
    private static void ApplyDeliveryClockChrome(Clock clock)
    {
        clock.ApplyTemplate();
        if (clock.Template?.FindName("PART_HourReadOut", clock) is Grid hr)
        {
            hr.HorizontalAlignment = HorizontalAlignment.Stretch;
            PatchReadoutGrid(hr);
        }

        if (clock.Template?.FindName("PART_MinuteReadOut", clock) is Grid mr)
        {
            mr.HorizontalAlignment = HorizontalAlignment.Stretch;
            PatchReadoutGrid(mr);
        }

        foreach (var tb in FindVisualChildren<TextBlock>(clock))
        {
            // Picks out the large time readout text, meaning text that contains ':' at font size
            // 16 or more. It centres that text and paints the nearest Border above it as a header.
            if (string.IsNullOrEmpty(tb.Text) || !tb.Text.Contains(':') || tb.FontSize < 16) continue;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            tb.TextAlignment = TextAlignment.Center;
            tb.Foreground = CalendarHeaderFg;
            DependencyObject? walk = VisualTreeHelper.GetParent(tb);
            while (walk != null)
            {
                if (walk is Border b)
                {
                    b.Background = CalendarHeaderBg;
                    b.HorizontalAlignment = HorizontalAlignment.Stretch;
                    if (b.Child is Grid innerGrid) CenterGridChildren(innerGrid);
                    break;
                }
                walk = VisualTreeHelper.GetParent(walk);
            }
        }

        // Each face canvas the template provides, and up to six of its ancestors, gets the dark
        // panel background; a name with no matching Canvas is skipped.
        string[] faceNames = ["PART_HoursCanvas", "PART_MinutesCanvas", "PART_SecondsCanvas"];
        foreach (var name in faceNames)
        {
            if (clock.Template?.FindName(name, clock) is not Canvas canvas) continue;
            canvas.Background = PanelDarkBg;
            PaintClockFaceAncestors(canvas);
        }

        foreach (var tb in FindVisualChildren<TextBlock>(clock))
        {
            // Recolours only one- or two-digit numeric labels at font sizes 10 to 14, which leaves
            // the larger readout text alone.
            if (tb.FontSize is < 10 or > 14) continue;
            if (tb.Text.Length > 2 || !int.TryParse(tb.Text, out _)) continue;
            tb.Foreground = PanelForeground;
        }

        foreach (var tb in FindVisualChildren<ToggleButton>(clock))
        {
            if (tb is not ClockItemButton) continue;
            tb.Foreground = PanelForeground;
        }
    }

    /// <summary>
    /// Stretches a readout grid and centres its children. It then paints only the first Border
    /// above the grid, and the loop stops after that one.
    /// </summary>
    private static void PatchReadoutGrid(Grid grid)
    {
        grid.HorizontalAlignment = HorizontalAlignment.Stretch;
        foreach (var child in grid.Children.OfType<FrameworkElement>())
        {
            child.HorizontalAlignment = HorizontalAlignment.Center;
            if (child is TextBlock tb) { tb.TextAlignment = TextAlignment.Center; tb.Foreground = CalendarHeaderFg; }
        }
        for (DependencyObject? w = VisualTreeHelper.GetParent(grid); w != null; w = VisualTreeHelper.GetParent(w))
        {
            if (w is not Border b) continue;
            b.Background = CalendarHeaderBg;
            b.HorizontalAlignment = HorizontalAlignment.Stretch;
            break;
        }
    }

    private static void CenterGridChildren(Grid g)
    {
        foreach (var child in g.Children.OfType<FrameworkElement>())
            child.HorizontalAlignment = HorizontalAlignment.Center;
    }

    private static void PaintClockFaceAncestors(DependencyObject leaf)
    {
        DependencyObject? w = VisualTreeHelper.GetParent(leaf);
        // Climbs at most six levels above the leaf and paints each Border, Grid or other Panel it
        // meets along the way.
        for (var i = 0; i < 6 && w != null; w = VisualTreeHelper.GetParent(w), i++)
        {
            if (w is Border b) b.Background = PanelDarkBg;
            if (w is Grid g) g.Background = PanelDarkBg;
            if (w is Panel p && w is not Clock) p.Background = PanelDarkBg;
        }
    }

    /// <summary>
    /// Depth-first, pre-order, lazy walk of the visual tree. It yields every descendant of type T,
    /// including matches that are nested inside other matches.
    /// </summary>
    private static IEnumerable<T> FindVisualChildren<T>(DependencyObject obj) where T : DependencyObject
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
        {
            var child = VisualTreeHelper.GetChild(obj, i);
            if (child is T match) yield return match;
            foreach (var sub in FindVisualChildren<T>(child)) yield return sub;
        }
    }

    private async System.Threading.Tasks.Task OpenExpectedDeliveryDateTimeDialogAsync()
    {
        // The click handler has already checked ViewModel for null, so it is non-null here.
        var vm = ViewModel!;
        var minDate = vm.MinSelectableDeliveryDate.Date;
        var maxDate = vm.MaxSelectableDeliveryDate.Date;

        // With no stored value, the dialog starts at the current minute with seconds set to zero.
        var now = DateTime.Now;
        var workingValue = vm.ExpectedDeliveryTime.HasValue
            ? vm.ExpectedDeliveryTime.Value
            : new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

        // Clamps the starting value into the selectable range while keeping its time of day. For
        // example, a stored value at 09:15 two days before minDate becomes minDate at 09:15, and a
        // value after maxDate becomes maxDate at the same hour and minute.
        if (workingValue.Date < minDate) workingValue = minDate + workingValue.TimeOfDay;
        if (workingValue.Date > maxDate)
            workingValue = new DateTime(maxDate.Year, maxDate.Month, maxDate.Day, workingValue.Hour, workingValue.Minute, 0);

        var calendar = new Calendar
        {
            Style = Application.Current.FindResource("CustomCalendarStyle") as Style,
            SelectionMode = CalendarSelectionMode.SingleDate,
            DisplayDate = workingValue.Date,
            DisplayDateStart = minDate,
            DisplayDateEnd = maxDate,
            Margin = new Thickness(-1, -4, -1, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left
        };

        // Blacks out every day before minDate, so those days cannot be selected even though
        // DisplayDateStart already stops navigation there.
        calendar.BlackoutDates.Add(new CalendarDateRange(DateTime.MinValue, minDate.AddDays(-1)));
        // This is set before SelectedDatesChanged is hooked, so the initial sync is called by hand
        // below.
        calendar.SelectedDate = workingValue.Date;

        var clock = new Clock
        {
            Is24Hours = true,
            DisplayAutomation = ClockDisplayAutomation.ToMinutesOnly,
            Width = ClockSide,
            Height = ClockSide,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Top,
            HorizontalAlignment = HorizontalAlignment.Left,
            Background = PanelDarkBg,
            Foreground = PanelForeground,
            CornerRadius = new CornerRadius(4),
            Time = workingValue
        };
        MergeDeliveryClockThemeResources(clock);

        // Chrome is applied once on Loaded and again at ApplicationIdle, so that template parts
        // created during the first layout pass are also restyled.
        clock.Loaded += (_, _) =>
        {
            ApplyDeliveryClockChrome(clock);
            clock.Dispatcher.BeginInvoke(new Action(() => ApplyDeliveryClockChrome(clock)),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        };

        // Replaces the clock's date with the selected day and keeps its hour and minute. For
        // example, a clock at 14:30 stays at 14:30 on the newly picked day. A cleared selection
        // leaves the clock unchanged.
        void SyncClockDateFromCalendar()
        {
            if (calendar.SelectedDate == null) return;
            var daySel = calendar.SelectedDate.Value.Date;
            var tod = clock.Time;
            clock.Time = new DateTime(daySel.Year, daySel.Month, daySel.Day, tod.Hour, tod.Minute, 0);
        }

        calendar.SelectedDatesChanged += (_, _) => SyncClockDateFromCalendar();
        SyncClockDateFromCalendar();

        var calendarColumn = new Grid { UseLayoutRounding = true };
        calendarColumn.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        calendarColumn.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Grid.SetColumn(calendar, 0);
        Grid.SetColumn(clock, 1);
        calendarColumn.Children.Add(calendar);
        calendarColumn.Children.Add(clock);

        var panel = new Border
        {
            Background = PanelDarkBg,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(6),
            Child = calendarColumn,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };

        var header = new TextBlock
        {
            Text = "Chọn ngày giờ giao",
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            Foreground = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#333")!),
            Margin = new Thickness(0, 0, 0, 8)
        };

        var cancelButton = new Button { Content = "Hủy", Margin = new Thickness(0, 0, 8, 0), MinWidth = 72 };
        cancelButton.Padding = new Thickness(12, 6, 12, 6);
        cancelButton.FontSize = 13;
        cancelButton.Style = Application.Current.FindResource("MaterialDesignFlatButton") as Style;
        // Both buttons close the dialog with CloseDialogCommand; their CommandParameter, false for
        // cancel and true for confirm, becomes the result awaited from DialogHost.Show.
        cancelButton.Command = DialogHost.CloseDialogCommand;
        cancelButton.CommandParameter = false;

        var okButton = new Button { Content = "Xác nhận", MinWidth = 88 };
        okButton.Padding = new Thickness(12, 6, 12, 6);
        okButton.FontSize = 13;
        okButton.Foreground = Brushes.White;
        okButton.Background = new System.Windows.Media.SolidColorBrush((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString("#6750A4")!);
        okButton.Style = Application.Current.FindResource("MaterialDesignRaisedButton") as Style;
        okButton.Command = DialogHost.CloseDialogCommand;
        okButton.CommandParameter = true;

        var buttonRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 10, 0, 0)
        };
        buttonRow.Children.Add(cancelButton);
        buttonRow.Children.Add(okButton);

        var inner = new StackPanel();
        inner.Children.Add(header);
        inner.Children.Add(panel);
        inner.Children.Add(buttonRow);

        var container = new Border
        {
            Background = Brushes.White,
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16),
            Child = inner,
            MinWidth = DialogMinWidth,
            MaxWidth = 960
        };

        object? result;
        try
        {
            // Opens the dialog in the DialogHost identified as "RootDialog" and waits until it
            // closes. If the dialog cannot be shown and an InvalidOperationException is raised,
            // the method returns and leaves the view model unchanged.
            result = await DialogHost.Show(container, "RootDialog");
        }
        catch (InvalidOperationException)
        {
            return;
        }

        // Only an explicit true result counts as confirmation; false, null or any other result
        // discards the choice.
        if (result is not bool ok || !ok) return;
        if (!calendar.SelectedDate.HasValue) return;

        // Joins the calendar day with the clock's hour and minute, with seconds set to zero. The
        // value is clamped again in case the clock's value left the range while the dialog was
        // open.
        var pickDay = calendar.SelectedDate.Value.Date;
        var t = clock.Time;
        var combined = new DateTime(pickDay.Year, pickDay.Month, pickDay.Day, t.Hour, t.Minute, 0);
        if (combined.Date < minDate) combined = minDate + combined.TimeOfDay;
        if (combined.Date > maxDate)
            combined = new DateTime(maxDate.Year, maxDate.Month, maxDate.Day, combined.Hour, combined.Minute, 0);

        vm.ExpectedDeliveryTime = combined;
    }
}
