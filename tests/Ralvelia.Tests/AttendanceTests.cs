using System.Text.Json.Nodes;
using Ralvelia.Models.Attendance;
using Ralvelia.Services;
using Ralvelia.State;
using Ralvelia.ViewModels.DialogViewModels;
using Ralvelia.ViewModels.PageViewModels;

namespace Ralvelia.Tests;

[Collection("backend")]
public class AttendanceTests : BackendTest
{
    private sealed class SignedIn : IAuthService
    {
        public Task<string> GetTokenAsync() => Task.FromResult("tok");
    }

    private readonly AttendanceService _attendance = new(new SignedIn());

    private static EmployeeDetailDto Employee(double remainingDays = 10) => new()
    {
        EmployeeId = 7, Name = "Lan",
        LeaveBalance = new LeaveBalance { TotalDays = 12, UsedDays = 12 - remainingDays, RemainingDays = remainingDays }
    };

    private static JsonNode Body(Backend.RecordedRequest? r) => JsonNode.Parse(r!.Body)!;

    private static async Task Until(Func<bool> done, int ms = 5000)
    {
        var end = DateTime.UtcNow.AddMilliseconds(ms);
        while (!done() && DateTime.UtcNow < end) await Task.Delay(20);
        Assert.True(done());
    }

    [Fact]
    public async Task Employees_are_listed_a_page_at_a_time()
    {
        Server.Seed("GET", "/employee/v1/active_employees",
            new { content = new[] { new { id = 7, name = "Lan" } }, totalElements = 21, totalPages = 2 });

        var page = await _attendance.GetActiveEmployeesAsync(1, 20);

        var sent = Server.Last("GET", "active_employees")!;
        Assert.Equal("page=1&size=20", sent.Query);
        Assert.Equal("Bearer tok", sent.Headers["Authorization"]);
        Assert.Equal("Lan", Assert.Single(page!.Content).Name);
        Assert.Equal(2, page.TotalPages);
    }

    [Fact]
    public async Task The_detail_opens_only_behind_the_employees_pin()
    {
        Server.SeedHandler("POST", "/employee/v1/verify_passcode",
            r => (200, (string?)Body(r)["passcode"] == "1234" ? "true" : "false"));
        Server.Seed("GET", "/employee/v1/detail/7",
            new { employeeId = 7, name = "Lan", leaveBalance = new { totalDays = 12, usedDays = 2.5, remainingDays = 9.5 } });
        var vm = new ChiTietNhanVienPageVM(_attendance, null!);
        // With the merchant role on and no skip permission, the PIN is asked for.
        GlobalCurrentUserState.Instance.IsTurnOnMerchantRole = true;
        try { vm.SetEmployee(new ActiveEmployeeDto { Id = 7, Name = "Lan" }); }
        finally { GlobalCurrentUserState.Instance.IsTurnOnMerchantRole = null; }
        Assert.False(vm.IsVerified);

        await vm.VerifyPasscodeCommand.ExecuteAsync(null);
        Assert.Equal("Vui lòng nhập mã PIN", vm.ErrorMessage);
        Assert.Null(Server.Last("POST", "verify_passcode"));

        vm.Passcode = "0000";
        await vm.VerifyPasscodeCommand.ExecuteAsync(null);
        Assert.Equal("Mã PIN không đúng. Vui lòng nhập lại.", vm.ErrorMessage);
        Assert.False(vm.IsVerified);
        Assert.Null(Server.Last("GET", "/detail/"));

        vm.Passcode = "1234";
        await vm.VerifyPasscodeCommand.ExecuteAsync(null);
        Assert.Equal(7, (int)Body(Server.Last("POST", "verify_passcode"))["employeeId"]!);
        Assert.True(vm.IsVerified);
        Assert.Equal("Còn 9.5/12 ngày phép", vm.LeaveBalanceText.Replace(',', '.'));
        Assert.Equal(7, vm.WeekSchedule.Count);
    }

    [Fact]
    public async Task Check_in_and_out_send_the_pin_photo_and_place_and_a_refusal_keeps_its_status()
    {
        Server.Seed("POST", "/employee/v1/check_in", 201, "{}");
        Server.Seed("POST", "/employee/v1/check_out", 409, "{\"message\":\"already\"}");
        var dto = new CheckInDto { EmployeeId = 7, Passcode = "1234", ImageKey = "checkin_7.jpg", Latitude = 10.77, Longitude = 106.7 };

        var checkIn = await _attendance.CheckInAsync(dto);
        var checkOut = await _attendance.CheckOutAsync(new CheckInDto { EmployeeId = 7 });

        var sent = Body(Server.Last("POST", "check_in"));
        Assert.Equal("1234", (string)sent["passcode"]!);
        Assert.Equal("checkin_7.jpg", (string)sent["imageKey"]!);
        Assert.Equal(10.77, (double)sent["latitude"]!);
        Assert.Equal((true, 201), checkIn);
        Assert.Equal((false, 409), checkOut);
        Assert.False(Body(Server.Last("POST", "check_out")).AsObject().ContainsKey("passcode"));
    }

    [Fact]
    public async Task Records_of_the_last_7_days_can_be_corrected_and_a_make_up_entry_is_sent_without_a_record()
    {
        Server.Seed("GET", "/employee/v1/attendance_history", new { records = Array.Empty<object>() });
        Server.Seed("POST", "/employee/v1/attendance_correction", 200, "{}");
        var vm = new ChamCongActionPageVM(_attendance, null!, Employee(), "1234", null!);

        Assert.False(vm.CanCreateMakeup);
        vm.NextDayCommand.Execute(null);
        Assert.Equal(DateTime.Today, vm.SelectedDate);

        vm.SelectedDate = DateTime.Today.AddDays(-7);
        Assert.True(vm.CanEditRecords && vm.CanCreateMakeup);
        await Until(() => Server.Last("GET", "attendance_history") != null);
        Assert.Equal($"employeeId=7&selectedDate={DateTime.Today.AddDays(-7):yyyy-MM-dd}", Server.Last("GET", "attendance_history")!.Query);
        vm.PrevDayCommand.Execute(null);
        Assert.False(vm.CanEditRecords || vm.CanCreateMakeup);

        var sent = await _attendance.SubmitAttendanceCorrectionAsync(new AttendanceCorrectionRequestDto
        {
            EmployeeId = "7", CorrectedCheckInTime = "2024-05-01T08:00:00+07:00", Reason = "Quên chấm công"
        });
        var body = Body(Server.Last("POST", "attendance_correction"));
        Assert.True(sent);
        Assert.False(body.AsObject().ContainsKey("attendanceRecordId"));
        Assert.False((bool)body["skipApproval"]!);
    }

    [Fact]
    public async Task Correction_history_is_asked_per_status_and_page()
    {
        Server.Seed("GET", "/employee/v1/attendance_corrections", new
        {
            total = 21,
            items = new[] { new { correctionId = 3, attendanceDate = "2024-05-01", reason = "quên", requestedAt = "2024-05-02T08:00:00" } }
        });

        var page = await _attendance.GetAttendanceCorrectionsAsync(7, "APPROVED", 2);

        Assert.Equal("employeeId=7&status=APPROVED&page=2&limit=20", Server.Last("GET", "attendance_corrections")!.Query);
        Assert.Equal(21, page!.Total);
        Assert.Equal("quên", Assert.Single(page.Items).Reason);
    }

    [Fact]
    public async Task A_leave_request_carries_the_verified_pin_and_a_422_is_explained()
    {
        Server.Seed("POST", "/employee/v1/submit_leave_request", 422, "{\"message\":\"Insufficient leave balance\"}");
        var vm = new XinNghiPhepPageVM(_attendance, null!, Employee(remainingDays: 1), "1234", null!)
        {
            SelectedDurationIndex = 1, MultiFromDate = new DateTime(2024, 5, 6), MultiToDate = new DateTime(2024, 5, 8),
            SelectedLeaveType = "SICK", Reason = "  sốt  "
        };
        Assert.True(vm.MightExceedBalance);

        await vm.SubmitCommand.ExecuteAsync(null);

        var sent = Body(Server.Last("POST", "submit_leave_request"));
        Assert.Equal("1234", (string)sent["passcode"]!);
        Assert.Equal(3, (double)sent["leaveDaysCount"]!);
        Assert.Equal("2024-05-06", (string)sent["leaveFromDate"]!);
        Assert.Equal("sốt", (string)sent["reason"]!);
        Assert.False(sent.AsObject().ContainsKey("leaveTimeSlot"));
        Assert.Equal("Số ngày phép không đủ để gửi đơn này.", vm.ErrorMessage);
        Assert.False(vm.IsSubmitting);
    }

    [Fact]
    public async Task A_leave_request_without_a_pin_step_sends_no_pin_and_a_401_reads_as_a_wrong_pin()
    {
        Server.Seed("POST", "/employee/v1/submit_leave_request", 401, "{}");
        var vm = new XinNghiPhepPageVM(_attendance, null!, Employee(), ChiTietNhanVienPageVM.AutoVerifiedPasscode, null!);

        await vm.SubmitCommand.ExecuteAsync(null);

        var sent = Body(Server.Last("POST", "submit_leave_request"));
        Assert.False(sent.AsObject().ContainsKey("passcode"));
        Assert.Equal("FULL_DAY", (string)sent["leaveTimeSlot"]!);
        Assert.Equal("Mã PIN không đúng. Vui lòng nhập lại.", vm.ErrorMessage);
    }

    [Fact]
    public void Leave_days_count_slots_in_quarter_days_and_ranges_inclusively()
    {
        var vm = new XinNghiPhepPageVM(_attendance, null!, Employee(), "1234", null!);
        Assert.Equal(1, vm.LeaveDaysCount);
        vm.SelectedSlot = "MORNING";
        Assert.Equal(0.5, vm.LeaveDaysCount);

        vm.SelectedSlot = "CUSTOM";
        vm.CustomFromTime = DateTime.Today.AddHours(8);
        vm.CustomToTime = DateTime.Today.AddHours(11);
        Assert.Equal(0.5, vm.LeaveDaysCount);
        vm.CustomToTime = DateTime.Today.AddHours(9);
        Assert.Equal(0.25, vm.LeaveDaysCount);
        vm.CustomToTime = DateTime.Today.AddHours(18);
        Assert.Equal(1, vm.LeaveDaysCount);
        vm.CustomToTime = DateTime.Today.AddHours(7);
        Assert.True(vm.HasCustomTimeError);
        Assert.False(vm.CanSubmit);

        vm.SelectedDurationIndex = 1;
        vm.MultiFromDate = new DateTime(2024, 5, 30);
        vm.MultiToDate = new DateTime(2024, 6, 2);
        Assert.Equal(4, vm.LeaveDaysCount);
        vm.MultiToDate = new DateTime(2024, 5, 29);
        Assert.True(vm.HasDateError);
        Assert.False(vm.CanSubmit);
    }

    [Fact]
    public async Task Leave_history_is_asked_a_page_at_a_time()
    {
        Server.Seed("GET", "/employee/v1/leave_requests", new
        {
            total = 25, page = 2, limit = 20,
            items = new[] { new { leaveRequestId = 4, leaveType = "ANNUAL", status = "APPROVED", leaveFromDate = "2024-05-06", leaveToDate = "2024-05-06", totalDaysRequested = 1 } }
        });

        var page = await _attendance.GetLeaveRequestsAsync(7, 2);

        Assert.Equal("employeeId=7&page=2&limit=20", Server.Last("GET", "leave_requests")!.Query);
        var item = Assert.Single(page!.Items);
        Assert.Equal("Nghỉ phép năm", item.LeaveTypeText);
        Assert.Equal("Đã duyệt", item.StatusText);
    }

    [Fact]
    public async Task The_month_calendar_shows_the_shifts_of_the_month_and_of_the_selected_day()
    {
        var today = DateTime.Today;
        var otherDay = new DateTime(today.Year, today.Month, today.Day == 1 ? 2 : 1);
        Server.Seed("GET", "/employee/v1/employee-shifts",
            new[] { new { id = 11, name = "Sáng", shiftStartTime = "08:00:00", shiftEndTime = "12:00:00" } });
        Server.Seed("GET", "/employee/v1/employee-schedule", new
        {
            data = new object[]
            {
                new { id = 2, scheduleDate = $"{today:yyyy-MM-dd}", shiftStartTime = "22:00", shiftEndTime = "06:00" },
                new { id = 1, scheduleDate = $"{today:yyyy-MM-dd}T00:00:00", shiftStartTime = "08:00", shiftEndTime = "12:00", employeeShiftId = 11 },
                new { id = 3, scheduleDate = $"{otherDay:yyyy-MM-dd}", shiftStartTime = "08:00", shiftEndTime = "12:00", onLeave = true }
            }
        });
        var vm = new LichLamViecPageVM(_attendance, Employee(), null!);

        await vm.InitializeAsync();

        Assert.Equal($"employeeId=7&month={today.Month}&year={today.Year}", Server.Last("GET", "employee-schedule")!.Query);
        Assert.Equal("08:00–12:00", Assert.Single(vm.Legend).TimeText);
        Assert.Equal((2, 1, 12.0), (vm.MonthShiftCount, vm.MonthWorkDays, vm.MonthHours));
        Assert.Equal(["SÁNG", "CA TÙY CHỈNH"], vm.DayShifts.Select(s => s.Name));
        Assert.True(vm.DayShifts[1].IsOvernight);
        Assert.True(vm.CalendarDays.Single(c => c.Date == otherDay).IsOnLeave);
    }

    [Fact]
    public async Task A_shift_is_saved_for_the_employee_and_deleted_by_its_id()
    {
        Server.Seed("POST", "/employee/v1/save-schedule", 422, "{\"message\":\"Trùng ca\"}");
        Server.Seed("DELETE", "/employee/v1/delete-schedule/5", 204, "");
        var dto = new SaveEmployeeScheduleDto { EmployeeId = 7, ScheduleDate = "2024-05-06", ShiftStartTime = "22:00", ShiftEndTime = "06:00", EmployeeShiftId = 11 };

        var saved = await _attendance.SaveEmployeeScheduleAsync(dto);
        var deleted = await _attendance.DeleteEmployeeScheduleAsync(5, 7);

        var sent = Server.Last("POST", "save-schedule")!;
        Assert.Equal("employeeId=7", sent.Query);
        Assert.Equal(11, (long)Body(sent)["employeeShiftId"]!);
        Assert.Equal((false, "Trùng ca"), saved);
        Assert.True(deleted);
        Assert.Equal("employeeId=7", Server.Last("DELETE", "delete-schedule/5")!.Query);
    }

    [Fact]
    public async Task The_shift_editor_refuses_unreadable_or_equal_times_and_keeps_the_dialog_open_on_a_failed_save()
    {
        var templates = new List<EmployeeShiftDto> { new() { Id = 11, Name = "Sáng", ShiftStartTime = "08:00:00", ShiftEndTime = "12:00:00" } };
        var payloads = new List<ShiftEditorPayload>();
        var answer = (ok: false, error: (string?)"Trùng ca");
        var vm = new ShiftEditorDialogVM(new DateTime(2024, 5, 6), "Thứ Hai, 06/05/2024", null, templates,
            p => { payloads.Add(p); return Task.FromResult(answer); });
        bool? closed = null;
        vm.RequestClose += saved => closed = saved;

        Assert.True(vm.Chips[0].IsSelected);
        Assert.Equal("08:00", vm.StartInput);
        vm.StartInput = "25:00";
        Assert.True(vm.IsStartInvalid);
        Assert.StartsWith("Giờ không hợp lệ", vm.TimeError);
        Assert.False(vm.SubmitCommand.CanExecute(null));
        vm.StartInput = "12h";
        Assert.Equal("Giờ kết thúc phải khác giờ bắt đầu.", vm.TimeError);
        Assert.False(vm.SubmitCommand.CanExecute(null));

        vm.StartInput = "22";
        vm.EndInput = "6";
        vm.Notes = " ca đêm ";
        Assert.True(vm.Chips[^1].IsSelected);
        Assert.Contains("Ca qua đêm, kết thúc 06:00 ngày 07/05", vm.MetaText);
        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal(new ShiftEditorPayload(null, "22:00", "06:00", "ca đêm"), Assert.Single(payloads));
        Assert.Equal("22:00", vm.StartInput);
        Assert.Equal("Trùng ca", vm.ErrorMessage);
        Assert.Null(closed);
        answer = (true, null);
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.True(closed);
    }
}
