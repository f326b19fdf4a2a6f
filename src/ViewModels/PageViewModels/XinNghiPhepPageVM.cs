/*
 * A leave-request form view model that holds the chosen duration mode, dates, time slot, leave
 * type and reason, and recomputes the requested day count and validation flags whenever an input
 * changes. The computed properties have no storage, so each input's change hook re-raises
 * notifications for the properties that read it. Submit builds a request whose date strings depend
 * on mode and slot, sends it through the attendance service, and on success refreshes the parent
 * detail view model and navigates back. On failure it maps the returned status code to a
 * user-facing message.
 */
using Ralvelia.Models.Attendance;
using Ralvelia.Navigation;
using Ralvelia.Services;
using Ralvelia.Utils;
using Ralvelia.Views.Pages;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Ralvelia.ViewModels.PageViewModels
{
    public partial class XinNghiPhepPageVM : ObservableObject
    {
        #region Lifecycle

        private readonly IAttendanceService _attendanceService;
        private readonly IPageNavigationService _nav;
        private readonly EmployeeDetailDto _employeeDetail;


        /// <summary>
        /// Parent employee detail ViewModel. The submit flow calls its
        /// <c>RefreshDetailAsync()</c> after the leave request succeeds.
        /// </summary>
        private readonly ChiTietNhanVienPageVM _parentVM;

        /// <summary>
        /// The PIN verified on the detail page, sent with the request; null when the signed-in
        /// user skipped verification.
        /// </summary>
        private readonly string? _passcode;

        #endregion


        public XinNghiPhepPageVM(
            IAttendanceService attendanceService,
            IPageNavigationService nav,
            EmployeeDetailDto employeeDetail,
            string passcode,
            ChiTietNhanVienPageVM parentVM)
        {
            _attendanceService = attendanceService;
            _nav = nav;
            _employeeDetail = employeeDetail;
            _parentVM = parentVM;
            // A passcode equal to the parent's AutoVerifiedPasscode marker is stored as null, so
            // the request then carries no passcode.
            _passcode = passcode == ChiTietNhanVienPageVM.AutoVerifiedPasscode ? null : passcode;
        }

        #region Identity (read-only)

        public string EmployeeName => _employeeDetail.Name;


        /// <summary>
        /// Uppercased first character of the name, e.g. "minh" gives "M"; "?" when the name is null
        /// or empty.
        /// </summary>
        public string AvatarInitial => !string.IsNullOrEmpty(EmployeeName) ? EmployeeName[0].ToString().ToUpper() : "?";


        public string? AvatarUrl => _employeeDetail?.AvatarPresignedUrl;




        public string LeaveBalanceText
        {
            get
            {
                LeaveBalance? balance = _employeeDetail.LeaveBalance;
                if (balance == null) return "";
                // "0.##" prints at most two decimals and drops trailing zeros, so 10.5 of 12 shows
                // as "10.5/12"; with no balance the text is empty.
                return $"Còn {balance.RemainingDays:0.##}/{balance.TotalDays:0.##} ngày phép";
            }
        }
        /// <summary>
        /// Falls back to 0 when there is no balance, so MightExceedBalance is then true for any
        /// positive request.
        /// </summary>
        public double RemainingDays => _employeeDetail.LeaveBalance?.RemainingDays ?? 0;

        #endregion

        #region Leave Types

        /// <summary>
        /// Value is the code sent as LeaveType and Label is the display text; SelectedLeaveType
        /// defaults to the first Value.
        /// </summary>
        public static readonly List<LeaveTypeItem> LeaveTypes = new List<LeaveTypeItem>
        {
            new LeaveTypeItem("ANNUAL", "Nghỉ phép năm"),
            new LeaveTypeItem("SICK", "Nghỉ bệnh"),
            new LeaveTypeItem("PERSONAL", "Lý do khác")
        };

        #endregion

        #region Leave Duration

        /// <summary>
        /// Index 0 is single-day and 1 is multi-day, matching IsSingleDay and IsMultiDay.
        /// </summary>
        public static readonly List<string> DurationModes = new List<string> { "Một ngày", "Nhiều ngày" };

        [ObservableProperty]
        private int selectedDurationIndex = 0;

        public bool IsSingleDay => SelectedDurationIndex == 0;
        public bool IsMultiDay => SelectedDurationIndex == 1;

        /// <summary>
        /// Re-validates because the date-order error applies only in multi-day mode, and re-counts
        /// because the day formula differs per mode.
        /// </summary>
        partial void OnSelectedDurationIndexChanged(int value)
        {
            OnPropertyChanged(nameof(IsSingleDay));
            OnPropertyChanged(nameof(IsMultiDay));
            ValidateDates();
            NotifyLeaveDaysChanged();
        }

        #endregion

        #region Date Selection

        [ObservableProperty]
        private DateTime singleDate = DateTime.Today;

        [ObservableProperty]
        private string selectedSlot = "FULL_DAY";

        /// <summary>
        /// A CUSTOM slot counts as custom only in single-day mode.
        /// </summary>
        public bool IsCustomSlot => SelectedSlot == "CUSTOM" && IsSingleDay;

        /// <summary>
        /// An end equal to or before the start is an error, e.g. 08:00 to 08:00.
        /// </summary>
        public bool HasCustomTimeError => IsCustomSlot && CustomToTime <= CustomFromTime;

        [ObservableProperty]
        private DateTime multiFromDate = DateTime.Today;

        /// <summary>
        /// The defaults give an inclusive three-day range, today through two days later.
        /// </summary>
        [ObservableProperty]
        private DateTime multiToDate = DateTime.Today.AddDays(2);

        [ObservableProperty]
        private DateTime customFromTime = DateTime.Today.AddHours(8);

        [ObservableProperty]
        private DateTime customToTime = DateTime.Today.AddHours(12);

        partial void OnSingleDateChanged(DateTime value)
        {
            NotifyLeaveDaysChanged();
        }

        /// <summary>
        /// HasCustomTimeError is re-raised here because it depends on IsCustomSlot, which reads the
        /// slot.
        /// </summary>
        partial void OnSelectedSlotChanged(string value)
        {
            OnPropertyChanged(nameof(IsCustomSlot));
            OnPropertyChanged(nameof(HasCustomTimeError));
            NotifyLeaveDaysChanged();
        }

        partial void OnMultiFromDateChanged(DateTime value)
        {
            ValidateDates();
            NotifyLeaveDaysChanged();
        }

        partial void OnMultiToDateChanged(DateTime value)
        {
            ValidateDates();
            NotifyLeaveDaysChanged();
        }

        /// <summary>
        /// Either time endpoint changing can flip the time error and the custom-slot day count.
        /// </summary>
        partial void OnCustomFromTimeChanged(DateTime value)
        {
            OnPropertyChanged(nameof(HasCustomTimeError));
            NotifyLeaveDaysChanged();
        }

        partial void OnCustomToTimeChanged(DateTime value)
        {
            OnPropertyChanged(nameof(HasCustomTimeError));
            NotifyLeaveDaysChanged();
        }

        #endregion

        #region Leave Details

        [ObservableProperty]
        private string selectedLeaveType = "ANNUAL";

        [ObservableProperty]
        private string reason = "";

        #endregion

        #region State

        [ObservableProperty]
        private string errorMessage = "";

        [ObservableProperty]
        private bool isSubmitting;

        [ObservableProperty]
        private bool hasDateError;

        [ObservableProperty]
        private string dateErrorMessage = "";

        #endregion

        #region Helpers

        /// <summary>
        /// Only a multi-day range whose end date is before its start date is an error; the same
        /// start and end date is allowed and counts as one day. CanSubmit is re-raised because it
        /// reads HasDateError.
        /// </summary>
        private void ValidateDates()
        {
            if (IsMultiDay && MultiToDate.Date < MultiFromDate.Date)
            {
                HasDateError = true;
                DateErrorMessage = "Ngày kết thúc phải sau ngày bắt đầu";
            }
            else
            {
                HasDateError = false;
                DateErrorMessage = "";
            }
            OnPropertyChanged(nameof(CanSubmit));
        }

        #endregion

        #region Leave Days Computation

        /// <summary>
        /// Must be called after any input these getters read changes, otherwise bound views keep
        /// stale values.
        /// </summary>
        private void NotifyLeaveDaysChanged()
        {
            OnPropertyChanged(nameof(LeaveDaysCount));
            OnPropertyChanged(nameof(LeaveDaysText));
            OnPropertyChanged(nameof(MightExceedBalance));
            OnPropertyChanged(nameof(CanSubmit));
        }


        public double LeaveDaysCount
        {
            get
            {
                if (IsSingleDay)
                {
                    if (SelectedSlot == "CUSTOM")
                    {
                        if (HasCustomTimeError) return 0;
                        var span = CustomToTime - CustomFromTime;
                        var hours = span.TotalHours;
                        if (hours <= 0) return 0;
                        // Rounds to the nearest quarter day on an 8-hour day, then clamps to
                        // 0.25–1.0. A 4-hour span gives 4/8*4 = 2, so 0.5; 3 hours gives 1.5,
                        // rounded away to 2, so 0.5; 1 hour gives 0.25; 10 hours gives 1.25,
                        // clamped to 1.0.
                        var days = Math.Round(hours / 8.0 * 4.0, MidpointRounding.AwayFromZero) / 4.0;
                        return Math.Min(1.0, Math.Max(0.25, days));
                    }
                    // Any slot other than MORNING or AFTERNOON counts as a full day.
                    return SelectedSlot switch
                    {
                        "MORNING" => 0.5,
                        "AFTERNOON" => 0.5,
                        _ => 1.0 // FULL_DAY
                    };
                }
                else
                {
                    // An inclusive count on dates only, so the 1st through the 3rd is 2 + 1 = 3; a
                    // reversed range yields 0 or less and returns 0.
                    var span = MultiToDate.Date - MultiFromDate.Date;
                    var days = span.TotalDays + 1;
                    return days > 0 ? days : 0;
                }
            }
        }


        public string LeaveDaysText => $"{LeaveDaysCount:0.##} ngày";


        /// <summary>
        /// Compared with the remaining balance for display only; CanSubmit does not read it.
        /// </summary>
        public bool MightExceedBalance => LeaveDaysCount > RemainingDays;


        /// <summary>
        /// LeaveDaysCount &gt; 0 also rejects reversed multi-day ranges and invalid custom times.
        /// </summary>
        public bool CanSubmit => !HasDateError && !HasCustomTimeError && LeaveDaysCount > 0 && !IsSubmitting;

        #endregion

        #region Commands


        [RelayCommand]
        private void ShowLeaveHistory()
        {
            // Resolves the history page from the app's service provider; if the provider is null,
            // nothing happens. Initialize runs before navigation so the page has its employee.
            var page = App.ServiceProvider?.GetRequiredService<LeaveHistoryPage>();
            if (page != null)
            {
                page.Initialize(_nav, _employeeDetail);
                _nav.NavigateTo(page);
            }
        }

        /// <summary>
        /// A custom range is reported as a half-day slot chosen by its start hour: starting at
        /// 13:00 gives AFTERNOON, and 08:00 gives MORNING.
        /// </summary>
        private string DeriveLeaveTimeSlot()
        {
            if (SelectedSlot == "CUSTOM")
            {
                return CustomFromTime.Hour >= 12 ? "AFTERNOON" : "MORNING";
            }
            return SelectedSlot;
        }

        [RelayCommand]
        private async Task Submit()
        {
            // Setting IsSubmitting below makes CanSubmit false, so a second call during the await
            // returns here.
            if (!CanSubmit) return;


            ErrorMessage = "";
            IsSubmitting = true;

            // When approval can be skipped, the leave request is created
            // directly instead of waiting for a manager.
            bool skipApproval = Helper.CanSkipEmployeeApproval();

            try
            {
                // A blank reason is sent as null and any other reason is trimmed. The time slot is
                // sent only in single-day mode.
                var dto = new SubmitLeaveRequestDto
                {
                    SkipApproval = skipApproval,
                    Passcode = _passcode,
                    EmployeeId = _employeeDetail.GetEmployeeIdInt(),
                    LeaveType = SelectedLeaveType,
                    Reason = string.IsNullOrWhiteSpace(Reason) ? null : Reason.Trim(),
                    LeaveDaysCount = LeaveDaysCount,
                    LeaveTimeSlot = IsSingleDay ? DeriveLeaveTimeSlot() : (string?)null
                };

                if (IsSingleDay)
                {
                    if (SelectedSlot == "CUSTOM")
                    {
                        // The time pickers carry today's date, so only their time of day is joined
                        // to the chosen date. The offset is a fixed literal, giving strings like
                        // "yyyy-MM-ddT08:30:00+07:00".
                        var start = SingleDate.Date.Add(CustomFromTime.TimeOfDay);
                        var end = SingleDate.Date.Add(CustomToTime.TimeOfDay);
                        dto.LeaveFromDate = start.ToString("yyyy-MM-dd'T'HH:mm:ss'+07:00'");
                        dto.LeaveToDate = end.ToString("yyyy-MM-dd'T'HH:mm:ss'+07:00'");
                    }
                    else
                    {
                        // Preset slots send the bare date as both start and end.
                        dto.LeaveFromDate = SingleDate.ToString("yyyy-MM-dd");
                        dto.LeaveToDate = SingleDate.ToString("yyyy-MM-dd");
                    }
                }
                else
                {
                    dto.LeaveFromDate = MultiFromDate.ToString("yyyy-MM-dd");
                    dto.LeaveToDate = MultiToDate.ToString("yyyy-MM-dd");
                }

                // The result is a success flag, a status code and the server's message.
                var (success, errCode, errorMsg) = await _attendanceService.SubmitLeaveRequestAsync(dto);

                if (success)
                {
                    // The toast text depends on whether the request was created directly or awaits
                    // approval.
                    MaterialDialogHelper.ShowSuccessToast(skipApproval ? "Đã tạo đơn nghỉ phép" : "Đã gửi · chờ quản lý duyệt");
                    // Success — refresh the parent detail page, then go back.
                    _parentVM.RefreshDetailAsync();
                    // GoBack runs right after the refresh starts, without waiting for the refresh
                    // to finish.
                    _nav.GoBack();
                    return;
                }


                // A 422 response is told apart by a lowercase substring match on the server
                // message, "overlap" or "insufficient", with a general message otherwise. Any
                // other code gets the generic retry text.
                ErrorMessage = errCode switch
                {
                    401 => "Mã PIN không đúng. Vui lòng nhập lại.",
                    403 => "Không có quyền thao tác.",
                    422 => errorMsg?.ToLower().Contains("overlap") == true
                        ? "Khoảng ngày trùng với đơn nghỉ đã tồn tại."
                        : errorMsg?.ToLower().Contains("insufficient") == true
                            ? "Số ngày phép không đủ để gửi đơn này."
                            : "Không thể gửi đơn. Kiểm tra lại thông tin.",
                    _ => "Không thể hoàn tất. Thử lại."
                };
            }
            catch (Exception)
            {
                // Any exception gets the same generic retry message as an unknown status code.
                ErrorMessage = "Không thể hoàn tất. Thử lại.";
            }
            finally
            {
                // Runs on every path, including the success return, so the form is usable again.
                IsSubmitting = false;
            }
        }

        #endregion
    }

    /// <summary>
    /// A leave type's code paired with its display label.
    /// </summary>
    public record LeaveTypeItem(string Value, string Label);
}
