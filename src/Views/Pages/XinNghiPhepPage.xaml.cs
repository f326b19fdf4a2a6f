/*
 * Backs a page whose view model is built only when Initialize is called. It is made from the
 * injected attendance service plus the navigation service, employee detail, passcode and parent
 * view model passed in, and until then every click and change handler does nothing. The handlers
 * turn button clicks into view model state: a duration index, a slot code, custom from/to times
 * pinned to today, and a leave type code. The DatePicker popup customisation matches the report
 * page's date sync, recolouring and weekday relabelling.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Ralvelia.ViewModels.PageViewModels;
using Ralvelia.Models.Attendance;
using Ralvelia.Services;
using Ralvelia.Navigation;

namespace Ralvelia.Views.Pages
{
    public partial class XinNghiPhepPage : UserControl, IComponentHeaderConfig, IComponentBottomTabConfig
    {
        /// <summary>
        /// Null until Initialize runs, and each handler checks it, so clicks made before then are
        /// dropped.
        /// </summary>
        private XinNghiPhepPageVM? _viewModel;
        private readonly IAttendanceService _attendanceService;

        public bool ShowHeader => true;
        public string HeaderTitle => "Xin nghỉ phép";
        public UIElement? CustomHeaderContent => null;
        public bool ShowBackButton => true;
        public bool CanGoBack => true;
        public bool ShowBottomTab => false;

        /// <summary>
        /// Sets no DataContext, so bindings have nothing to resolve until Initialize is called.
        /// </summary>
        public XinNghiPhepPage(IAttendanceService attendanceService)
        {
            InitializeComponent();
            _attendanceService = attendanceService;
        }

        /// <summary>
        /// Each call builds a new view model and replaces the DataContext, discarding any state
        /// entered into the previous one.
        /// </summary>
        public void Initialize(IPageNavigationService nav, EmployeeDetailDto employeeDetail, string passcode, ChiTietNhanVienPageVM parentVM)
        {
            _viewModel = new XinNghiPhepPageVM(_attendanceService, nav, employeeDetail, passcode, parentVM);
            DataContext = _viewModel;
        }

        // Handlers for Duration UI state
        private void SingleDay_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedDurationIndex = 0;
        }

        private void MultiDay_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedDurationIndex = 1;
        }

        // Handlers for Slot UI state
        private void Slot_FullDay_Click(object sender, RoutedEventArgs e)
        {
            // Each slot button writes one fixed string code into SelectedSlot.
            if (_viewModel != null) _viewModel.SelectedSlot = "FULL_DAY";
        }

        private void Slot_Morning_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedSlot = "MORNING";
        }

        private void Slot_Afternoon_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedSlot = "AFTERNOON";
        }

        private void Slot_Custom_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedSlot = "CUSTOM";
        }

        private void CustomFromTime_Changed(object sender, RoutedPropertyChangedEventArgs<DateTime?> e)
        {
            // A cleared picker (null) leaves the previous CustomFromTime untouched.
            if (_viewModel != null && e.NewValue.HasValue)
            {
                var dt = e.NewValue.Value;
                // Only the time of day is kept and attached to today's date, so a picked value at
                // 14:30 on any date becomes today at 14:30.
                _viewModel.CustomFromTime = DateTime.Today.Add(dt.TimeOfDay);
            }
        }

        private void CustomToTime_Changed(object sender, RoutedPropertyChangedEventArgs<DateTime?> e)
        {
            if (_viewModel != null && e.NewValue.HasValue)
            {
                var dt = e.NewValue.Value;
                // Same rule as the start time: the end keeps only its time of day on today's date,
                // so both ends share one date.
                _viewModel.CustomToTime = DateTime.Today.Add(dt.TimeOfDay);
            }
        }

        // Handlers for Leave Type UI state
        private void LeaveType_Annual_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedLeaveType = "ANNUAL";
        }

        private void LeaveType_Sick_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedLeaveType = "SICK";
        }

        private void LeaveType_Personal_Click(object sender, RoutedEventArgs e)
        {
            if (_viewModel != null) _viewModel.SelectedLeaveType = "PERSONAL";
        }

        private void DatePicker_CalendarOpened(object sender, RoutedEventArgs e)
        {
            var pickerInstance = (DatePicker)sender;
            if (pickerInstance.SelectedDate != null)
            {
                // Set before the popup is built so the calendar opens on the selected date's
                // month.
                pickerInstance.DisplayDate = pickerInstance.SelectedDate.Value.Date;
            }

            // Run on Loaded so the popup's visuals are constructed
            pickerInstance.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
            {
                var popup = pickerInstance.Template.FindName("PART_Popup", pickerInstance) as System.Windows.Controls.Primitives.Popup;
                // Without the template's popup part or its content, nothing below runs.
                if (popup?.Child == null) return;

                // Only the first Calendar in depth-first order is synced.
                var calendar = FindVisualChildren<Calendar>(popup.Child).FirstOrDefault();
                if (calendar != null)
                {
                    if (pickerInstance.SelectedDate != null)
                    {
                        calendar.DisplayDate = pickerInstance.SelectedDate.Value.Date;
                        calendar.SelectedDate = pickerInstance.SelectedDate.Value.Date;
                    }
                }

                // Style all TextBlocks and Buttons in Calendar to #E8EDFF
                var accentBrush = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#E8EDFF"));
                foreach (var tb in FindVisualChildren<TextBlock>(popup.Child))
                {
                    tb.Foreground = accentBrush;
                }
                foreach (var btn in FindVisualChildren<Button>(popup.Child))
                {
                    btn.Foreground = accentBrush;
                }

                // Find and localize day of week headers to Vietnamese
                var dayOfWeekNames = new[] { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };
                // Day numbers are excluded because they parse as integers. Empty texts and other
                // labels of two characters or fewer remain, and the relabel runs only when exactly
                // seven are found.
                var shortTextBlocks = FindVisualChildren<TextBlock>(popup.Child)
                    .Where(tb => tb.Text.Length <= 2 && !int.TryParse(tb.Text, out _))
                    .ToList();
                if (shortTextBlocks.Count == 7)
                {
                    // DayOfWeek counts from Sunday = 0, so Monday first (1) maps i = 0 to (1 + 0 +
                    // 6) % 7 = 0, "T2", and Sunday first maps it to 6, "CN".
                    int firstDay = (int)pickerInstance.FirstDayOfWeek;
                    for (int i = 0; i < 7; i++)
                    {
                        // Headers start at the picker's first day of week; the names are
                        // Monday-first, "T2" through "CN".
                        shortTextBlocks[i].Text = dayOfWeekNames[(firstDay + i + 6) % 7];
                    }
                }
            }));
        }

        /// <summary>
        /// Yields each matching child before searching its descendants, lazily, so enumerating with
        /// FirstOrDefault stops at the first match.
        /// </summary>
        private static IEnumerable<T> FindVisualChildren<T>(DependencyObject? obj) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                var child = VisualTreeHelper.GetChild(obj, i);
                if (child is T correctlyTyped)
                {
                    yield return correctlyTyped;
                }
                foreach (var childOfChild in FindVisualChildren<T>(child))
                {
                    yield return childOfChild;
                }
            }
        }
    }
}
