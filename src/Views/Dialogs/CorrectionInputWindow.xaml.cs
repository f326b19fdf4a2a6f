/*
 * Lets a user correct the check-in/check-out of one attendance record, or create a new pair for a
 * day with no record, and returns the result to the caller. The constructor loads the record's
 * times, truncated to the minute, into `_checkIn`/`_checkOut`, pushes them to the two time pickers
 * and validates. Each picker change places the chosen time on an anchor day, re-resolves check-out
 * against check-in for overnight shifts, then calls `Validate`. `Validate` sets error borders, the
 * next-day badge, the overnight hint, the error text and whether Submit is enabled. Submit writes
 * formatted strings to `CorrectedCheckIn`, `CorrectedCheckOut` and `Reason`, then closes with
 * `DialogResult` true.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Ralvelia.Models.Attendance;
using Ralvelia.Utils;
using MaterialDesignThemes.Wpf;

namespace Ralvelia.Views.Dialogs
{
    /// <summary>
    /// Dialog sửa hoặc tạo chấm công bù (giải trình chấm công bù).
    /// Check-out tự nhận cả ca qua đêm bằng <see cref="AttendanceTimeUtils.ResolveCheckOut"/>.
    /// </summary>
    public partial class CorrectionInputWindow : Window
    {
        private static readonly Brush NormalBorderBrush = FrozenBrush(0xE3, 0xE6, 0xF0);
        private static readonly Brush ErrorBorderBrush = FrozenBrush(0xDF, 0x2C, 0x20);

        /// <summary>
        /// Holds the date part only, because the constructor strips the time with `.Date`.
        /// </summary>
        private readonly DateTime _attendanceDate;
        private readonly AttendanceRecordDto? _record;
        /// <summary>
        /// A private list built with `ToList`, so changes to the caller's sequence after
        /// construction do not affect overlap checks.
        /// </summary>
        private readonly IReadOnlyList<AttendanceRecordDto> _existingRecords;

        /// <summary>
        /// The working model is a full local date-time truncated to the minute, or null when unset;
        /// the pickers only mirror it.
        /// </summary>
        private DateTime? _checkIn;
        private DateTime? _checkOut;
        /// <summary>
        /// Set while `SyncPickers` writes to the pickers, so `TimePicker_Changed` ignores those
        /// changes.
        /// </summary>
        private bool _syncingPickers;

        public string OriginalCheckIn { get; }
        public string OriginalCheckOut { get; }

        public bool IsCreate { get; }

        public string DialogTitle => IsCreate ? "Tạo chấm công bù" : "Sửa giờ chấm công";

        public string SubtitleText => $"{_attendanceDate:dd/MM/yyyy} · Gửi để quản lý duyệt";

        public string ReasonHint => IsCreate
            ? "Ví dụ: Quên chấm công cả ca hôm đó"
            : "Ví dụ: Quên bấm check-out khi tan ca";

        /// <summary>
        /// Assigned only by `Submit_Click`, and only when the matching time is set; it stays null
        /// after Cancel.
        /// </summary>
        public string? CorrectedCheckIn { get; private set; }

        public string? CorrectedCheckOut { get; private set; }

        public string? Reason { get; private set; }

        public CorrectionInputWindow(AttendanceRecordDto? record, DateTime attendanceDate,
            IEnumerable<AttendanceRecordDto>? existingRecords = null)
        {
            _record = record;
            _attendanceDate = attendanceDate.Date;
            // A null sequence becomes an empty list, so the overlap search simply finds nothing.
            _existingRecords = existingRecords?.ToList() ?? [];
            IsCreate = record == null;

            OriginalCheckIn = record?.CheckInTimeFormatted ?? "--:--";
            // When the record has a day badge it is appended, giving "time (badge)"; a new record
            // shows the same placeholder as check-in.
            OriginalCheckOut = record == null
                ? "--:--"
                : record.CheckOutDayBadge != null
                    ? $"{record.CheckOutTimeFormatted} ({record.CheckOutDayBadge})"
                    : record.CheckOutTimeFormatted;

            // Picker events can fire during `InitializeComponent` before the named controls exist;
            // the handlers guard on `SubmitButton == null`.
            InitializeComponent();
            DataContext = this;
            Title = IsCreate ? "Tạo chấm công bù" : "Yêu cầu sửa giờ chấm công";
            DialogWindowPlacement.Attach(this);

            // Seconds are dropped so minute-level comparisons in `SameMinute` and the overlap
            // check line up with the picker values.
            if (AttendanceTimeUtils.ParseLocal(record?.CheckInTime) is { } ci)
                _checkIn = TruncateToMinute(ci);
            if (AttendanceTimeUtils.ParseLocal(record?.CheckOutTime) is { } co)
                _checkOut = TruncateToMinute(co);
            // The pickers must show the model before `Validate` reads and styles the controls.
            SyncPickers();
            Validate();
        }

        /// <summary>Ngày "neo" cho một giờ: từ chính thời điểm đã có, không thì ngày bản ghi, không thì ngày chấm công.</summary>
        private DateTime AnchorDayFor(bool isCheckIn)
        {
            // For check-out, the fallback order puts check-in before the record's own check-out. A
            // check-out picked with no check-in set therefore lands on the record's check-in day,
            // or on the attendance date for a new record.
            var recordIn = AttendanceTimeUtils.ParseLocal(_record?.CheckInTime);
            if (isCheckIn)
                return (_checkIn ?? recordIn ?? _attendanceDate).Date;
            var recordOut = AttendanceTimeUtils.ParseLocal(_record?.CheckOutTime);
            return (_checkOut ?? _checkIn ?? recordIn ?? recordOut ?? _attendanceDate).Date;
        }

        /// <summary>Đẩy model ra các picker mà không xử lý lại sự kiện đổi giờ.</summary>
        private void SyncPickers()
        {
            // The `try`/`finally` clears the flag even if a picker setter throws, so later user
            // changes are not ignored forever.
            _syncingPickers = true;
            try
            {
                CheckInTimePicker.SelectedTime = _checkIn;
                CheckOutTimePicker.SelectedTime = _checkOut;
            }
            finally
            {
                _syncingPickers = false;
            }
        }

        /// <summary>
        /// Ranges with length are half-open, so back-to-back shifts do not clash: [08:00,12:00] and
        /// [12:00,17:00] give 12:00&lt;12:00, which is false. A zero-length range uses inclusive
        /// bounds, so a point at 12:00 does hit [08:00,12:00].
        /// </summary>
        private static bool RangesOverlap(DateTime aStart, DateTime aEnd, DateTime bStart, DateTime bEnd)
        {
            if (aStart == aEnd || bStart == bEnd)
                return aStart <= bEnd && bStart <= aEnd;
            return aStart < bEnd && bStart < aEnd;
        }

        private static DateTime? ParseLocal(string? iso) => AttendanceTimeUtils.ParseLocal(iso);

        /// <summary>
        /// Keeps `Kind`, so truncated values compare equal to other values of the same kind.
        /// </summary>
        private static DateTime TruncateToMinute(DateTime dt) =>
            new(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, 0, dt.Kind);

        private DateTime? SelectedCheckIn => _checkIn;

        private DateTime? SelectedCheckOut => _checkOut;

        private AttendanceRecordDto? FindOverlapRecord(DateTime? checkIn, DateTime? checkOut)
        {
            // When only one time is set, it becomes a zero-length range at that instant; with
            // neither set there is nothing to compare.
            var start = checkIn ?? checkOut;
            var end = checkOut ?? checkIn;
            if (start == null || end == null) return null;

            return _existingRecords.FirstOrDefault(r =>
            {
                // The record being edited is skipped by comparing the string forms of the Ids. Two
                // null Ids also compare equal and are skipped.
                if (_record != null && r.Id?.ToString() == _record.Id?.ToString())
                    return false;
                // An existing record with only one time is treated as a point at that time.
                var rIn = ParseLocal(r.CheckInTime ?? r.CheckOutTime);
                var rOut = ParseLocal(r.CheckOutTime ?? r.CheckInTime);
                // Records whose times cannot be parsed are never reported as overlapping.
                if (rIn == null || rOut == null)
                    return false;
                // Existing times are truncated the same way as the model, and the first overlap in
                // list order is returned.
                return RangesOverlap(start.Value, end.Value, TruncateToMinute(rIn.Value), TruncateToMinute(rOut.Value));
            });
        }

        /// <summary>
        /// Both null counts as unchanged; exactly one null counts as changed.
        /// </summary>
        private bool SameMinute(DateTime? value, string? originalIso)
        {
            var original = ParseLocal(originalIso);
            if (value == null || original == null)
                return value == null && original == null;
            return TruncateToMinute(value.Value) == TruncateToMinute(original.Value);
        }

        private void Validate()
        {
            // Validate chạy cả trong InitializeComponent → các control chưa gán thì bỏ qua.
            if (SubmitButton == null)
                return;

            var checkIn = SelectedCheckIn;
            var checkOut = SelectedCheckOut;

            // The check is strict, so check-out equal to check-in is not flagged here.
            var checkOutInvalid = checkIn != null && checkOut != null && checkOut < checkIn;
            // The overlap search is skipped when the order is invalid, so only the order error is
            // shown.
            var overlapping = checkOutInvalid ? null : FindOverlapRecord(checkIn, checkOut);

            // Viền đỏ cho thẻ đang lỗi.
            CheckInCard.BorderBrush = overlapping != null ? ErrorBorderBrush : NormalBorderBrush;
            CheckOutCard.BorderBrush = checkOutInvalid || overlapping != null ? ErrorBorderBrush : NormalBorderBrush;

            // Thẻ check-out hiện chip ngày + dòng gợi ý khi là ca qua đêm.
            var badge = AttendanceTimeUtils.NextDayBadge(checkIn, checkOut);
            CheckOutDayBadgeText.Text = badge ?? string.Empty;
            CheckOutDayBadge.Visibility = badge != null ? Visibility.Visible : Visibility.Collapsed;

            // The overnight hint appears only for a valid order that has a next-day badge.
            if (!checkOutInvalid && badge != null && checkOut is { } co)
            {
                OvernightHintText.Text = $"Ca qua đêm, kết thúc {co:HH:mm} ngày {co:dd/MM/yyyy}";
                OvernightHint.Visibility = Visibility.Visible;
            }
            else
            {
                OvernightHint.Visibility = Visibility.Collapsed;
            }

            // The order error takes precedence over the overlap message.
            if (checkOutInvalid)
            {
                ErrorText.Text = "Giờ tan ca phải sau giờ vào ca.";
                ErrorText.Visibility = Visibility.Visible;
            }
            else if (overlapping != null)
            {
                ErrorText.Text = $"Trùng với ca {overlapping.CheckInTimeFormatted}–{overlapping.CheckOutTimeFormatted} đã có trong ngày.";
                ErrorText.Visibility = Visibility.Visible;
            }
            else
            {
                ErrorText.Visibility = Visibility.Collapsed;
            }

            // Creating needs both times. Editing needs at least one time that differs from the
            // record at minute precision; `_record` is non-null whenever `IsCreate` is false.
            var hasChange = IsCreate
                ? checkIn != null && checkOut != null
                : !SameMinute(checkIn, _record!.CheckInTime) || !SameMinute(checkOut, _record.CheckOutTime);

            // `(checkIn != null || checkOut != null)` blocks an edit that clears both times.
            SubmitButton.IsEnabled = hasChange && (checkIn != null || checkOut != null)
                && !checkOutInvalid && overlapping == null;
        }

        private void TimePicker_Changed(object sender, RoutedPropertyChangedEventArgs<DateTime?> e)
        {
            // Ignores values pushed by `SyncPickers` and events raised before the controls are
            // assigned.
            if (_syncingPickers || SubmitButton == null) return;

            var value = e.NewValue;
            // The sender's identity decides which field changes; any other picker is treated as
            // check-out.
            if (ReferenceEquals(sender, CheckInTimePicker))
            {
                if (value is { } newIn)
                {
                    // After check-in moves, an existing check-out is resolved again against it, so
                    // an overnight check-out follows the new check-in.
                    var anchored = AttendanceTimeUtils.AtTimeOfDay(AnchorDayFor(isCheckIn: true), newIn);
                    _checkIn = anchored;
                    if (_checkOut is { } cur)
                        _checkOut = AttendanceTimeUtils.ResolveCheckOut(anchored, cur);
                }
                else
                {
                    // Clearing check-in leaves check-out as it is.
                    _checkIn = null;
                }
            }
            else
            {
                if (value is { } newOut)
                {
                    // Neo theo check-in đang có; nếu chưa có thì theo ngày neo.
                    _checkOut = _checkIn is { } ci
                        ? AttendanceTimeUtils.ResolveCheckOut(ci, newOut)
                        : AttendanceTimeUtils.AtTimeOfDay(AnchorDayFor(isCheckIn: false), newOut);
                }
                else
                {
                    _checkOut = null;
                }
            }
            // Every accepted change re-runs validation, so the error display and Submit state
            // always match the model.
            Validate();
        }

        /// <summary>
        /// A frozen brush cannot be modified, which lets these static brushes be shared by every
        /// window and thread.
        /// </summary>
        private static Brush FrozenBrush(byte r, byte g, byte b)
        {
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            return brush;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // `DragMove` requires the left button to be down, hence the state check.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        private void Submit_Click(object sender, RoutedEventArgs e)
        {
            // Validates again so the output comes from the current state, and returns early when
            // submission is not allowed.
            Validate();
            if (!SubmitButton.IsEnabled) return;

            // Only set times are written. The offset suffix is literal text appended to the local
            // clock time; `Kind` is not consulted.
            if (SelectedCheckIn is { } checkIn)
                CorrectedCheckIn = checkIn.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+07:00'");
            if (SelectedCheckOut is { } checkOut)
                CorrectedCheckOut = checkOut.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'+07:00'");

            // A blank or whitespace-only reason is returned as null; any other reason is trimmed.
            Reason = string.IsNullOrWhiteSpace(ReasonBox.Text) ? null : ReasonBox.Text.Trim();

            DialogResult = true;
            Close();
        }
    }
}
