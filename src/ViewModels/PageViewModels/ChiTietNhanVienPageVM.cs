/*
 * Gates one employee's detail screen behind a passcode check, then loads and exposes that
 * employee's attendance, leave and weekly schedule. SetEmployee must run first. It stores the
 * employee and refreshes the header properties. When the current user's permissions allow
 * skipping, it also marks the view verified with a sentinel passcode and starts loading detail.
 * Otherwise VerifyPasscode asks the attendance service to accept the entered PIN, keeps the PIN
 * and then loads detail. The derived text properties all read EmployeeDetail and are refreshed by
 * explicit change notices after each load. The navigation commands hand the loaded detail, and
 * usually the kept passcode, to the page they open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Ralvelia.State;
using Ralvelia.Utils;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class ChiTietNhanVienPageVM : ObservableObject
    {
        private readonly IAttendanceService _attendanceService;
        private readonly IPageNavigationService _nav;

        /// <summary>
        /// Set only by SetEmployee; VerifyPasscode and LoadEmployeeDetail dereference it with ! so
        /// it must be set before either runs.
        /// </summary>
        private ActiveEmployeeDto? _employee;
        /// <summary>
        /// Null until verification succeeds, and RefreshDetailAsync plus three navigation commands
        /// do nothing while it is null; it then holds either the PIN the service accepted or
        /// AutoVerifiedPasscode.
        /// </summary>
        private string? _verifiedPasscode;
        /// <summary>
        /// Sentinel kept in place of a real PIN when the current user may skip verification; it is
        /// passed on to pages opened from here like a real passcode.
        /// </summary>
        public const string AutoVerifiedPasscode = "auto_verified";
        private bool _canSkipPasscode;

        [ObservableProperty]
        private string passcode = "";

        [ObservableProperty]
        private string errorMessage = "";

        [ObservableProperty]
        private bool isVerifying;

        [ObservableProperty]
        private bool isLoadingDetail;

        [ObservableProperty]
        private bool isVerified;

        [ObservableProperty]
        private EmployeeDetailDto? employeeDetail;

        public string EmployeeName => _employee?.Name ?? "";
        /// <summary>
        /// Takes the first character of the name upper-cased, so "an" gives "A"; a null or empty
        /// name gives "?".
        /// </summary>
        public string AvatarInitial => !string.IsNullOrEmpty(_employee?.Name) ? _employee.Name[0].ToString().ToUpper() : "?";
        public string? AvatarUrl => _employee?.AvatarPresignedUrl;
        public bool IsShared => _employee?.IsShared ?? false;

        public string TodayShiftText
        {
            get
            {
                // Empty before detail loads; once loaded, a day with no working shift shows the
                // fixed day-off text instead of an empty string.
                if (EmployeeDetail == null) return "";
                var shifts = EmployeeDetail.GetTodayShifts().Where(s => s.IsWorkingToday).ToList();
                if (shifts.Count == 0) return "Hôm nay là ngày nghỉ";
                // Unnamed shifts fall back to a default label; two shifts render as "A: 08:00 –
                // 12:00 | B: 13:00 – 17:00".
                return string.Join(" | ", shifts.Select(s => $"{s.ShiftName ?? "Ca làm"}: {s.StartTime} – {s.EndTime}"));
            }
        }

        /// <summary>
        /// Uses the same IsWorkingToday filter as TodayShiftText, so the flag and the text agree;
        /// false before detail loads.
        /// </summary>
        public bool HasTodayShift => EmployeeDetail?.GetTodayShifts().Any(s => s.IsWorkingToday) ?? false;

        public string AttendanceStatusText
        {
            get
            {
                if (EmployeeDetail?.AttendanceStatus == null) return "";
                var s = EmployeeDetail.AttendanceStatus;
                // The formatted time is shown only for an open check-in with a non-empty
                // CheckInTime; an open check-in without a time falls through to the not-checked-in
                // text.
                if (s.HasOpenCheckIn)
                {
                    if (!string.IsNullOrEmpty(s.CheckInTime))
                    {
                        var formatted = AttendanceTimeUtils.FmtClockWithDate(s.CheckInTime);
                        return "Đang trong ca · vào lúc " + formatted;
                    }
                }

                return "Chưa vào ca hôm nay";
            }
        }

        public bool IsInShift => EmployeeDetail?.AttendanceStatus?.HasOpenCheckIn ?? false;

        public string LeaveBalanceText
        {
            get
            {
                var b = EmployeeDetail?.LeaveBalance;
                if (b == null) return "";
                // The 0.## format drops trailing zeros and rounds to two places, so 12.5 of 12
                // renders as 12.5/12 and 3.333 as 3.33.
                return $"Còn {b.RemainingDays:0.##}/{b.TotalDays:0.##} ngày phép";
            }
        }

        /// <summary>
        /// These three return "0" until a leave balance is loaded, so bound counters are never
        /// blank.
        /// </summary>
        public string RemainingDays => EmployeeDetail?.LeaveBalance == null ? "0" : $"{EmployeeDetail.LeaveBalance.RemainingDays:0.##}";
        public string UsedDays => EmployeeDetail?.LeaveBalance == null ? "0" : $"{EmployeeDetail.LeaveBalance.UsedDays:0.##}";
        public string TotalDays => EmployeeDetail?.LeaveBalance == null ? "0" : $"{EmployeeDetail.LeaveBalance.TotalDays:0.##}";

        public string CheckinSubtitle
        {
            get
            {
                // Same branching as AttendanceStatusText, except that every fallback is the
                // generic check-in/check-out caption.
                if (EmployeeDetail?.AttendanceStatus == null) return "Check-in / Check-out ca làm";
                if (EmployeeDetail.AttendanceStatus.HasOpenCheckIn)
                {
                    if (!string.IsNullOrEmpty(EmployeeDetail.AttendanceStatus.CheckInTime))
                    {
                        var formatted = AttendanceTimeUtils.FmtClockWithDate(EmployeeDetail.AttendanceStatus.CheckInTime);
                        return "Đang trong ca · vào lúc " + formatted;
                    }
                }

                return "Check-in / Check-out ca làm";
            }
        }

        public string LeaveSubtitle => EmployeeDetail?.LeaveBalance != null
            ? $"Còn {EmployeeDetail.LeaveBalance.RemainingDays:0.##} ngày phép · gửi đơn"
            : "Gửi đơn xin nghỉ";

        /// <summary>
        /// Rebuilt on every read, and always has seven entries from Monday to Sunday. Each day is
        /// matched to the first WeeklySchedule item whose DayOfWeek equals its upper-case English
        /// name.
        /// </summary>
        public List<WeekDayDisplay> WeekSchedule
        {
            get
            {
                string[] days = {"MONDAY","TUESDAY","WEDNESDAY","THURSDAY","FRIDAY","SATURDAY","SUNDAY"};
                var dayMap = new Dictionary<string, string>
                {
                    ["MONDAY"]="T2",["TUESDAY"]="T3",["WEDNESDAY"]="T4",
                    ["THURSDAY"]="T5",["FRIDAY"]="T6",["SATURDAY"]="T7",["SUNDAY"]="CN"
                };
                // DayOfWeek numbers Sunday as 0 and Monday as 1, so Sunday maps to index 6 and
                // every other day to its value minus 1. For example, Wednesday is 3, which gives
                // index 2, "WEDNESDAY".
                int shift = (int)DateTime.Today.DayOfWeek;
                string todayKey = days[shift == 0 ? 6 : shift - 1];

                return days.Select(day =>
                {
                    var item = EmployeeDetail?.WeeklySchedule?.FirstOrDefault(d => d.DayOfWeek == day);
                    bool isToday = day == todayKey;

                    var shiftLines = new List<string>();
                    // A day with a non-empty Shifts list uses those shifts; otherwise a single
                    // shift stored on the item itself is used, but only if its StartTime is
                    // present.
                    if (item != null && !item.IsOff)
                    {
                        if (item.Shifts != null && item.Shifts.Count > 0)
                        {
                            foreach (var s in item.Shifts)
                                shiftLines.Add($"{s.ShiftName ?? "Ca"}: {s.StartTime}–{s.EndTime}");
                        }
                        else if (!string.IsNullOrEmpty(item.StartTime))
                        {
                            shiftLines.Add($"{item.ShiftName ?? "Ca"}: {item.StartTime}–{item.EndTime}");
                        }
                    }

                    return new WeekDayDisplay
                    {
                        DayLabel = dayMap[day],
                        IsToday = isToday,
                        IsOff = item == null || item.IsOff || shiftLines.Count == 0,
                        Shifts = shiftLines
                    };
                }).ToList();
            }
        }

        public ChiTietNhanVienPageVM(IAttendanceService attendanceService, IPageNavigationService nav)
        {
            _attendanceService = attendanceService;
            _nav = nav;
        }

        public void SetEmployee(ActiveEmployeeDto employee)
        {
            _employee = employee;
            OnPropertyChanged(nameof(EmployeeName));
            OnPropertyChanged(nameof(AvatarInitial));
            OnPropertyChanged(nameof(AvatarUrl));
            OnPropertyChanged(nameof(IsShared));

            var currentUser = GlobalCurrentUserState.Instance;
            _canSkipPasscode = Helper.CheckPermissionForSkipPasscodeEmployeeVerification(currentUser.Permissions,
                currentUser.IsTurnOnMerchantRole);
            // When skipping is allowed, verification is granted at once and the detail load is
            // started without being awaited, so its failures appear only through ErrorMessage.
            if (_canSkipPasscode)
            {
                _verifiedPasscode = AutoVerifiedPasscode;
                IsVerified = true;
                _ = LoadEmployeeDetail();
            }
        }

        [RelayCommand]
        private async Task VerifyPasscode()
        {
            // Blank or whitespace input is rejected locally, without calling the service.
            if (string.IsNullOrWhiteSpace(Passcode))
            {
                ErrorMessage = "Vui lòng nhập mã PIN";
                return;
            }

            // IsVerifying stays true across both the service call and the detail load; the finally
            // block clears it even when the call throws.
            IsVerifying = true;
            ErrorMessage = "";

            try
            {
                var dto = new VerifyPasscodeDto
                {
                    EmployeeId = _employee!.Id,
                    Passcode = Passcode
                };

                // A false result leaves IsVerified unchanged so the user can retry, and only an
                // accepted PIN is kept.
                if (await _attendanceService.VerifyPasscodeAsync(dto))
                {
                    _verifiedPasscode = Passcode;
                    IsVerified = true;
                    await LoadEmployeeDetail();
                }
                else
                {
                    ErrorMessage = "Mã PIN không đúng. Vui lòng nhập lại.";
                }
            }
            catch (Exception)
            {
                // LoadEmployeeDetail catches its own errors, so this mainly reports failures of
                // the verify call itself.
                ErrorMessage = "Không thể hoàn tất. Thử lại.";
            }
            finally
            {
                IsVerifying = false;
            }
        }

        /// <summary>
        /// Fetches detail for the current employee. After a successful fetch it raises change
        /// notices for every derived property, because they are computed from EmployeeDetail and
        /// are not notified otherwise. A null result or an exception only sets ErrorMessage and
        /// keeps any earlier detail.
        /// </summary>
        private async Task LoadEmployeeDetail()
        {
            IsLoadingDetail = true;
            try
            {
                var detail = await _attendanceService.GetEmployeeDetailAsync(_employee!.Id);
                if (detail != null)
                {
                    EmployeeDetail = detail;
                    OnPropertyChanged(nameof(TodayShiftText));
                    OnPropertyChanged(nameof(HasTodayShift));
                    OnPropertyChanged(nameof(AttendanceStatusText));
                    OnPropertyChanged(nameof(IsInShift));
                    OnPropertyChanged(nameof(LeaveBalanceText));
                    OnPropertyChanged(nameof(RemainingDays));
                    OnPropertyChanged(nameof(UsedDays));
                    OnPropertyChanged(nameof(TotalDays));
                    OnPropertyChanged(nameof(CheckinSubtitle));
                    OnPropertyChanged(nameof(LeaveSubtitle));
                    OnPropertyChanged(nameof(WeekSchedule));
                } else
                {
                    ErrorMessage = "Không thể tải thông tin nhân viên. Thử lại.";
                }
            }
            catch (Exception) {
                ErrorMessage = "Không thể tải thông tin nhân viên. Thử lại.";
            }
            finally
            {
                IsLoadingDetail = false;
            }
        }

        public async Task RefreshDetailAsync()
        {
            // Reloads only after verification, so detail is never fetched for an unverified view.
            if (!IsVerified || _verifiedPasscode == null) return;
            await LoadEmployeeDetail();
        }

        [RelayCommand]
        private void NavigateToChamCong()
        {
            if (!IsVerified || EmployeeDetail == null || _verifiedPasscode == null) return;
            // Pages are resolved from the application's service provider; when that provider is
            // null, the command silently does nothing.
            var page = App.ServiceProvider?.GetRequiredService<ChamCongActionPage>();
            if (page != null)
            {
                // The page receives the kept passcode, which is either the real PIN or the
                // sentinel, together with this view model.
                page.Initialize(_nav, EmployeeDetail, _verifiedPasscode, this);
                _nav.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToXinNghiPhep()
        {
            if (!IsVerified || EmployeeDetail == null || _verifiedPasscode == null) return;
            var page = App.ServiceProvider?.GetRequiredService<XinNghiPhepPage>();
            if (page != null)
            {
                page.Initialize(_nav, EmployeeDetail, _verifiedPasscode, this);
                _nav.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToLichLamViec()
        {
            if (!IsVerified || EmployeeDetail == null || _verifiedPasscode == null) return;
            var page = App.ServiceProvider?.GetRequiredService<LichLamViecPage>();
            if (page != null)
            {
                // Unlike the other pages, this one is given only the detail and this view model.
                page.Initialize(EmployeeDetail, this);
                _nav.NavigateTo(page);
            }
        }

        [RelayCommand]
        private void NavigateToLichSuChinhSua()
        {
            // This guard checks verification and loaded detail, but not the kept passcode.
            if (!IsVerified || EmployeeDetail == null) return;
            var page = App.ServiceProvider?.GetRequiredService<LichSuChinhSuaChamCongPage>();
            if (page != null)
            {
                page.Initialize(_nav, EmployeeDetail);
                _nav.NavigateTo(page);
            }
        }
    }

    /// <summary>
    /// Display row for one WeekSchedule day, whose computed text and color strings are chosen from
    /// IsToday and IsOff alone.
    /// </summary>
    public class WeekDayDisplay
    {
        public string DayLabel { get; set; } = "";
        public bool IsToday { get; set; }
        public bool IsOff { get; set; }
        public List<string> Shifts { get; set; } = new();

        /// <summary>
        /// Off days show a fixed label; working days show one shift per line.
        /// </summary>
        public string ShiftsText => IsOff ? "Nghỉ" : string.Join("\n", Shifts);
        public string Background => IsToday ? "#4151cc" : IsOff ? "#F5F6FA" : "#EEF1F8";
        public string ForegroundDay => IsToday ? "#FFFFFF" : "#888888";
        public string ForegroundContent => IsOff ? (IsToday ? "#BBFFFFFF" : "#AAAAAA") : (IsToday ? "#E0E8FF" : "#394ACB");
    }
}
