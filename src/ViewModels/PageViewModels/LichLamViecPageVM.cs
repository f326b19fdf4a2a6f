/*
 * Shows one employee's work schedule for a month: it loads shift templates and the month's
 * schedule entries from the attendance service, groups the entries by date, and rebuilds a
 * Monday-first calendar grid and the selected day's shift cards. InitializeAsync must run first,
 * since it fills the templates and legend before the first load. Changing month clears the grouped
 * data, redraws the empty grid and reloads in the background, and results for a month no longer
 * shown are discarded. Add and edit open a modal editor whose save callback writes through the
 * service, asks the parent page to refresh and reloads the month; delete removes the entry locally
 * after the service confirms.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.Views.Dialogs;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.ViewModels.PageViewModels
{
    /// <summary>
    /// VM tab Lịch làm chi tiết:
    /// lịch tháng + chi tiết ngày, thêm / sửa / xóa ca.
    /// </summary>
    public partial class LichLamViecPageVM : ObservableObject
    {
        /// <summary>
        /// Indexed by (int)DayOfWeek, so Sunday must stay at index 0; FormatDateLabel depends on
        /// this order.
        /// </summary>
        private static readonly string[] WeekdayNames =
        {
            "Chủ Nhật", "Thứ Hai", "Thứ Ba", "Thứ Tư", "Thứ Năm", "Thứ Sáu", "Thứ Bảy",
        };

        private readonly IAttendanceService _attendanceService;
        private readonly ChiTietNhanVienPageVM _parentVM;
        private readonly int _employeeId;
        /// <summary>
        /// Working shifts beyond this limit show only as MoreCount: a day with 5 shifts gets 3
        /// chips and MoreCount 2.
        /// </summary>
        private const int MaxChips = 3;

        /// <summary>
        /// Raw list from the last load, kept so DeleteShift can rebuild the month without fetching
        /// again.
        /// </summary>
        private List<EmployeeScheduleDto> _schedules = new();
        private List<EmployeeShiftDto> _templates = new();
        /// <summary>
        /// Template ids in template order; the same list is passed to GetShiftColor for both legend
        /// and chips, so both get their colors from the same inputs.
        /// </summary>
        private List<long> _shiftIds = new();
        /// <summary>
        /// Keyed by DateKey, with each day's entries sorted by start time; replaced whole on each
        /// load and emptied on month change.
        /// </summary>
        private Dictionary<string, List<EmployeeScheduleDto>> _schedulesByDate = new();

        [ObservableProperty]
        private bool isLoading;

        /// <summary>
        /// Always the first day of a month, because the initializer and ChangeMonth both normalize
        /// it; BuildCalendar and the stale-load checks rely on this.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(MonthTitle), nameof(IsCurrentMonth))]
        private DateTime month = new(DateTime.Today.Year, DateTime.Today.Month, 1);

        [ObservableProperty]
        private DateTime selectedDate = DateTime.Today;

        public ObservableCollection<CalendarDayCell> CalendarDays { get; } = new();
        public ObservableCollection<ScheduleShiftCard> DayShifts { get; } = new();
        public ObservableCollection<ShiftLegendItem> Legend { get; } = new();

        public bool HasLegend => Legend.Count > 0;

        public string MonthTitle => $"Tháng {Month.Month}/{Month.Year}";

        public bool IsCurrentMonth =>
            Month.Year == DateTime.Today.Year && Month.Month == DateTime.Today.Month;

        /// <summary>
        /// MonthShiftCount, MonthWorkDays and MonthHours are plain properties, so SetSchedules
        /// raises their change notifications by hand.
        /// </summary>
        public int MonthShiftCount { get; private set; }

        public int MonthWorkDays { get; private set; }

        public double MonthHours { get; private set; }

        public string DaySubtitle { get; private set; } = "";

        public string DateLabel => FormatDateLabel(SelectedDate);

        public bool DayOnLeave { get; private set; }

        public bool HasDayShifts => DayShifts.Count > 0;

        public LichLamViecPageVM(
            IAttendanceService attendanceService,
            EmployeeDetailDto employeeDetail,
            ChiTietNhanVienPageVM parentVM)
        {
            _attendanceService = attendanceService;
            _parentVM = parentVM;
            _employeeId = employeeDetail.GetEmployeeIdInt();
        }

        /// <summary>Khởi tạo một lần: dựng lưới, ca mẫu, rồi tải lịch tháng.</summary>
        public async Task InitializeAsync()
        {
            // The grid and day panel are drawn before any await, so the page shows an empty month
            // while data loads.
            BuildCalendar();
            RefreshSelectedDay();

            _templates = await _attendanceService.GetEmployeeShiftsAsync(_employeeId);
            _shiftIds = _templates.Select(t => t.Id).ToList();
            foreach (var shift in _templates)
            {
                Legend.Add(new ShiftLegendItem
                {
                    Name = shift.DisplayName,
                    TimeText = $"{ScheduleTime.ToHHmm(shift.ShiftStartTime)}–{ScheduleTime.ToHHmm(shift.ShiftEndTime)}",
                    Color = ScheduleTime.GetShiftColor(shift.Id, _shiftIds),
                });
            }
            // HasLegend is computed from Legend, so it needs an explicit notification after the
            // items are added.
            OnPropertyChanged(nameof(HasLegend));

            await LoadScheduleAsync();
        }

        private async Task LoadScheduleAsync()
        {
            // Captures the month being requested, so the code after the await can tell whether the
            // user switched months meanwhile.
            var target = Month;
            IsLoading = true;
            try
            {
                var schedules = await _attendanceService.GetEmployeeSchedulesAsync(
                    _employeeId, target.Month, target.Year);
                // A stale result is dropped without touching IsLoading; the finally block also
                // skips it, leaving the newer load to clear the flag.
                if (target != Month)
                    return; // người dùng đã đổi tháng trong lúc tải

                // A null result counts as a failure, so the grid keeps its current, possibly
                // empty, contents.
                if (schedules == null)
                {
                    await MaterialDialogHelper.ShowErrorAsync("Không thể tải lịch làm việc. Thử lại.");
                    return;
                }

                SetSchedules(schedules);
            }
            catch (Exception)
            {
                // Báo lỗi nếu tải thất bại cho tháng đang xem
                if (target == Month)
                    await MaterialDialogHelper.ShowErrorAsync("Không thể tải lịch làm việc. Thử lại.");
            }
            finally
            {
                if (target == Month)
                    IsLoading = false;
            }
        }

        private void SetSchedules(List<EmployeeScheduleDto> schedules)
        {
            _schedules = schedules;
            // The start time is sorted as an HH:mm string with ordinal comparison, so "08:00"
            // comes before "13:30" regardless of culture.
            _schedulesByDate = schedules
                .GroupBy(s => s.DateKey)
                .ToDictionary(
                    g => g.Key,
                    g => g.OrderBy(s => ScheduleTime.ToHHmm(s.ShiftStartTime), StringComparer.Ordinal).ToList());

            // Leave entries are left out of every total. For example, three 8-hour shifts plus one
            // 4.5-hour shift give 1710 minutes, so MonthHours is 28.5. Two shifts on the same date
            // count as one work day.
            var working = schedules.Where(s => !s.OnLeave.GetValueOrDefault()).ToList();
            int totalMinutes = working.Sum(s => ScheduleTime.GetShiftMinutes(s.ShiftStartTime, s.ShiftEndTime));
            MonthShiftCount = working.Count;
            MonthWorkDays = working.Select(s => s.DateKey).Distinct().Count();
            MonthHours = Math.Round(totalMinutes / 60d, 1);
            OnPropertyChanged(nameof(MonthShiftCount));
            OnPropertyChanged(nameof(MonthWorkDays));
            OnPropertyChanged(nameof(MonthHours));

            BuildCalendar();
            RefreshSelectedDay();
        }

        private void BuildCalendar()
        {
            CalendarDays.Clear();
            var first = Month;
            // Number of blank leading cells for a Monday-first week: Sunday (0) gives (0+6)%7 = 6
            // and Monday gives 0, so a month starting on Wednesday gets 2.
            int leading = ((int)first.DayOfWeek + 6) % 7;
            int daysInMonth = DateTime.DaysInMonth(first.Year, first.Month);
            // Rounds up to whole weeks. For example, 6 leading cells plus 31 days is 37, which
            // becomes 42 cells (6 rows), while 0 plus 28 stays at 28.
            int total = (int)Math.Ceiling((leading + daysInMonth) / 7d) * 7;
            var today = DateTime.Today;

            for (int i = 0; i < total; i++)
            {
                // Leading and trailing cells hold dates from the adjacent months, get no shift
                // data and are never marked selected.
                var date = first.AddDays(i - leading);
                bool outside = date.Month != first.Month;
                var dayItems = outside ? new List<EmployeeScheduleDto>() : ItemsOf(date);
                var working = dayItems.Where(s => !s.OnLeave.GetValueOrDefault()).ToList();

                // IsOnLeave looks at every entry of the day, but chips and MoreCount count only
                // working entries.
                CalendarDays.Add(new CalendarDayCell
                {
                    Date = date,
                    IsOutsideMonth = outside,
                    IsToday = date == today,
                    IsPast = date < today,
                    IsWeekend = date.DayOfWeek is DayOfWeek.Sunday or DayOfWeek.Saturday,
                    IsSelected = !outside && date == SelectedDate.Date,
                    IsOnLeave = dayItems.Any(s => s.OnLeave.GetValueOrDefault()),
                    Chips = working.Take(MaxChips).Select(s => new CalendarShiftChip
                    {
                        TimeText = $"{ScheduleTime.ToHHmm(s.ShiftStartTime)}–{ScheduleTime.ToHHmm(s.ShiftEndTime)}",
                        Color = ColorOf(s),
                        ToolTip = ChipToolTip(s),
                    }).ToList(),
                    MoreCount = Math.Max(0, working.Count - MaxChips),
                });
            }
        }

        /// <summary>
        /// Entries with no matching template are labelled "Ca tùy chỉnh"; non-blank notes are added
        /// on a second line.
        /// </summary>
        private string ChipToolTip(EmployeeScheduleDto item)
        {
            var template = ScheduleTime.ResolveTemplate(item, _templates);
            string name = template?.DisplayName ?? "Ca tùy chỉnh";
            return string.IsNullOrWhiteSpace(item.Notes) ? name : $"{name}\n{item.Notes}";
        }

        /// <summary>
        /// The day panel lists only working shifts, and a leave entry shows only through
        /// DayOnLeave.
        /// </summary>
        private void RefreshSelectedDay()
        {
            var items = ItemsOf(SelectedDate);
            var working = items.Where(s => !s.OnLeave.GetValueOrDefault()).ToList();

            DayShifts.Clear();
            foreach (var item in working)
            {
                var template = ScheduleTime.ResolveTemplate(item, _templates);
                DayShifts.Add(new ScheduleShiftCard
                {
                    Schedule = item,
                    Name = (template?.DisplayName ?? "Ca tùy chỉnh").ToUpperInvariant(),
                    Color = ColorOf(item),
                    TimeText = $"{ScheduleTime.ToHHmm(item.ShiftStartTime)} – {ScheduleTime.ToHHmm(item.ShiftEndTime)}",
                    DurationText = ScheduleTime.FormatDuration(
                        ScheduleTime.GetShiftMinutes(item.ShiftStartTime, item.ShiftEndTime)),
                    IsOvernight = ScheduleTime.IsOvernight(item.ShiftStartTime, item.ShiftEndTime),
                    Notes = item.Notes,
                });
            }

            int totalMinutes = working.Sum(s =>
                ScheduleTime.GetShiftMinutes(s.ShiftStartTime, s.ShiftEndTime));
            DaySubtitle = working.Count > 0
                ? $"{working.Count} ca · {ScheduleTime.FormatDuration(totalMinutes)}"
                : "Chưa có ca";
            DayOnLeave = items.Any(s => s.OnLeave.GetValueOrDefault());

            // DateLabel derives from SelectedDate, but the generated SelectedDate property does
            // not notify it, so it is raised here.
            OnPropertyChanged(nameof(DateLabel));
            OnPropertyChanged(nameof(DaySubtitle));
            OnPropertyChanged(nameof(DayOnLeave));
            OnPropertyChanged(nameof(HasDayShifts));
        }

        private List<EmployeeScheduleDto> ItemsOf(DateTime date)
        {
            // Dates with no entries get a new empty list, so callers never receive null.
            return _schedulesByDate.TryGetValue(date.ToString("yyyy-MM-dd"), out var list)
                ? list
                : new List<EmployeeScheduleDto>();
        }

        private string ColorOf(EmployeeScheduleDto item)
        {
            var template = ScheduleTime.ResolveTemplate(item, _templates);
            // An entry with no template passes a null id for its color.
            return ScheduleTime.GetShiftColor(template?.Id, _shiftIds);
        }

        private static string FormatDateLabel(DateTime date)
        {
            // Gives, for example, "Thứ Hai, " followed by the date as dd/MM/yyyy for a Monday.
            return $"{WeekdayNames[(int)date.DayOfWeek]}, {date:dd/MM/yyyy}";
        }

        private void NotifyChanged()
        {
            // The parent's refresh task is started without being awaited.
            _parentVM?.RefreshDetailAsync();
        }

        private void ChangeMonth(DateTime next)
        {
            // Normalizing to day 1 keeps Month comparable with the value captured in
            // LoadScheduleAsync.
            var normalized = new DateTime(next.Year, next.Month, 1);
            Month = normalized;
            // The current month opens on today and any other month opens on its first day.
            SelectedDate = IsCurrentMonth ? DateTime.Today : normalized;

            // Đổi tháng thì lịch cũ không còn liên quan — dựng lại rồi tải.
            _schedulesByDate = new Dictionary<string, List<EmployeeScheduleDto>>();
            BuildCalendar();
            RefreshSelectedDay();
            // Not awaited; LoadScheduleAsync handles its own errors and stale results.
            _ = LoadScheduleAsync();
        }

        [RelayCommand]
        private void PrevMonth() => ChangeMonth(Month.AddMonths(-1));

        [RelayCommand]
        private void NextMonth() => ChangeMonth(Month.AddMonths(1));

        [RelayCommand]
        private void GoToday() => ChangeMonth(DateTime.Today);

        [RelayCommand]
        private void SelectDate(CalendarDayCell cell)
        {
            if (cell?.Date == null)
                return;

            // Ô ngoài tháng hiển thị → chọn luôn cả tháng đó.
            if (cell.IsOutsideMonth)
            {
                // ChangeMonth has already rebuilt the grid with its own default SelectedDate, so
                // the clicked date is applied again and the selection flags are re-marked. The
                // later SetSchedules call refreshes the day panel once data arrives.
                ChangeMonth(cell.Date.Value);
                SelectedDate = cell.Date.Value;
                foreach (var c in CalendarDays)
                    c.IsSelected = c.Date == cell.Date && !c.IsOutsideMonth;
                RefreshSelectedDay();
                return;
            }

            SelectedDate = cell.Date.Value;
            // Within the month only the selection flags change; the grid is not rebuilt.
            foreach (var c in CalendarDays)
                c.IsSelected = c.Date == cell.Date;
            RefreshSelectedDay();
        }

        [RelayCommand]
        private void AddShift() => OpenEditor(null);

        [RelayCommand]
        private void EditShift(ScheduleShiftCard card)
        {
            if (card != null)
                OpenEditor(card.Schedule);
        }

        private void OpenEditor(EmployeeScheduleDto editing)
        {
            // Captured once, so the save callback writes to the date that was selected when the
            // editor opened.
            var date = SelectedDate.Date;
            var vm = new ShiftEditorDialogVM(
                date, FormatDateLabel(date), editing, _templates,
                payload => SaveAsync(date, editing, payload));

            var window = new ShiftEditorWindow(vm)
            {
                Owner = Application.Current.MainWindow,
            };
            // ShowDialog blocks until the editor closes, and the toast appears only when it
            // returns true.
            if (window.ShowDialog() == true)
            {
                MaterialDialogHelper.ShowSuccessToast(editing == null ? "Đã thêm ca" : "Đã cập nhật ca");
            }
        }

        private async Task<(bool Success, string Message)> SaveAsync(
            DateTime date, EmployeeScheduleDto editing, ShiftEditorPayload payload)
        {
            // Id is null when adding and holds the existing entry's id when editing; empty notes
            // are sent as null.
            var dto = new SaveEmployeeScheduleDto
            {
                Id = editing?.Id,
                EmployeeId = _employeeId,
                ScheduleDate = date.ToString("yyyy-MM-dd"),
                EmployeeShiftId = payload.EmployeeShiftId,
                ShiftStartTime = payload.ShiftStartTime,
                ShiftEndTime = payload.ShiftEndTime,
                Notes = string.IsNullOrEmpty(payload.Notes) ? null : payload.Notes,
            };

            (bool Success, string Message) result = await _attendanceService.SaveEmployeeScheduleAsync(dto);
            if (result.Success)
            {
                // The parent refresh and the reload both run without being awaited, so the result
                // goes back to the editor at once.
                NotifyChanged();
                _ = LoadScheduleAsync();
            }
            return result;
        }

        [RelayCommand]
        private async Task DeleteShift(ScheduleShiftCard card)
        {
            if (card == null)
                return;

            bool? confirm = await MaterialDialogHelper.ShowConfirmYesNoAsync(
                $"{card.TimeText} · {DateLabel}",
                title: "Xóa ca?",
                yesText: "Xóa",
                noText: "Hủy");
            // Only an explicit Yes continues; a dismissed dialog (null) is treated like No.
            if (confirm != true)
                return;

            bool deleted = await _attendanceService.DeleteEmployeeScheduleAsync(card.Schedule.Id, _employeeId);
            if (!deleted)
            {
                await MaterialDialogHelper.ShowErrorAsync("Không thể xóa ca. Thử lại.");
                return;
            }

            NotifyChanged();
            // The removed entry is filtered out of the last loaded list and the totals, grid and
            // day panel are recomputed without a server round trip.
            SetSchedules(_schedules.Where(s => s.Id != card.Schedule.Id).ToList());
            MaterialDialogHelper.ShowSuccessToast("Đã xóa ca");
        }
    }
}
