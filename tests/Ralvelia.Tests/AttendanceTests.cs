/*
 * Checks AttendanceService and the attendance view models against routes seeded on the shared test
 * server. Each service test seeds an answer with Seed or SeedHandler and makes the call. It then
 * reads the recorded request back with Server.Last to check the query string, the bearer header
 * and the JSON body, and finally checks the parsed result. The shift editor dialog runs with a
 * save callback that records payloads and returns a chosen answer. Two page view models are built
 * without running their constructors, so only their properties and commands are driven.
 */
using System.Text.Json.Nodes;
using Ralvelia.Models.Attendance;
using Ralvelia.Services;
using Ralvelia.ViewModels.DialogViewModels;

namespace Ralvelia.Tests;

/// <summary>
/// xUnit runs the classes of one named collection one after another, so seeds and recorded requests
/// of other "backend" classes never interleave with these.
/// </summary>
[Collection("backend")]
public class AttendanceTests : BackendTest
{
    /// <summary>
    /// Always returns the token "tok", which the tests expect to come back in the Authorization
    /// header as "Bearer tok".
    /// </summary>
    private sealed class SignedIn : IAuthService
    {
        public Task<string> GetTokenAsync() => Task.FromResult("tok");
    }

    // Built after the base constructor has pointed AppConfig's URLs at the stand-in.
    private readonly AttendanceService _attendance;

    public AttendanceTests() => _attendance = new(new SignedIn());

    /// <summary>
    /// Server.Last gives null when no matching request was recorded; the null-forgiving operator
    /// then makes this throw, failing the test.
    /// </summary>
    private static JsonNode Body(Backend.RecordedRequest? r) => JsonNode.Parse(r!.Body)!;

    [Fact]
    public async Task Employees_are_listed_a_page_at_a_time_or_as_a_bare_list()
    {
        // The first answer is a paged envelope. The second seed returns a bare JSON array, and the
        // service is expected to wrap it as one page with TotalPages 1.
        Server.Seed("GET", "/employee/v1/active_employees",
            new { content = new[] { new { id = 7, name = "Lan" } }, totalElements = 21, totalPages = 2 });

        // Page 1 with size 20 must reach the server as exactly "page=1&size=20".
        var page = await _attendance.GetActiveEmployeesAsync(1, 20);

        var sent = Server.Last("GET", "active_employees")!;
        Assert.Equal("page=1&size=20", sent.Query);
        Assert.Equal("Bearer tok", sent.Headers["Authorization"]);
        Assert.Equal("Lan", Assert.Single(page!.Content).Name);
        Assert.Equal(2, page.TotalPages);

        Server.Seed("GET", "/employee/v1/active_employees", 200, "[{\"id\":1,\"name\":\"An\"},{\"id\":2,\"name\":\"Bình\"}]");
        var list = await _attendance.GetActiveEmployeesAsync(0);
        Assert.Equal(new[] { "An", "Bình" }, list!.Content.Select(e => e.Name));
        Assert.Equal(1, list.TotalPages);
    }

    [Fact]
    public async Task The_detail_opens_only_behind_the_employees_pin()
    {
        // The handler answers "true" only for passcode "1234", so one route gives both outcomes.
        // The last recorded verify request is therefore the "1234" one.
        Server.SeedHandler("POST", "/employee/v1/verify_passcode",
            r => (200, (string?)Body(r)["passcode"] == "1234" ? "true" : "false"));
        Server.Seed("GET", "/employee/v1/detail/7",
            new { employeeId = 7, name = "Lan", leaveBalance = new { totalDays = 12, usedDays = 2.5, remainingDays = 9.5 } });

        Assert.False(await _attendance.VerifyPasscodeAsync(new VerifyPasscodeDto { EmployeeId = 7, Passcode = "0000" }));
        Assert.True(await _attendance.VerifyPasscodeAsync(new VerifyPasscodeDto { EmployeeId = 7, Passcode = "1234" }));
        var detail = await _attendance.GetEmployeeDetailAsync(7);

        Assert.Equal(7, (int)Body(Server.Last("POST", "verify_passcode"))["employeeId"]!);
        Assert.Equal(7, detail!.GetEmployeeIdInt());
        Assert.Equal(9.5, detail.LeaveBalance!.RemainingDays);
    }

    [Fact]
    public async Task Check_in_and_out_send_the_pin_photo_and_place_and_a_refusal_keeps_its_status()
    {
        // Check-in gets 201 and check-out gets 409. The service's tuple is expected to be (true,
        // 201) and (false, 409), so a refusal keeps its status code.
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
        // The check-out DTO sets no passcode, and the key must be absent from the JSON. Unset
        // properties are left out rather than sent as null.
        Assert.False(Body(Server.Last("POST", "check_out")).AsObject().ContainsKey("passcode"));
    }

    [Fact]
    public async Task A_days_records_are_asked_by_date_a_make_up_entry_is_sent_without_a_record_and_corrections_are_listed_per_status()
    {
        Server.Seed("GET", "/employee/v1/attendance_history", new { records = Array.Empty<object>() });
        Server.Seed("POST", "/employee/v1/attendance_correction", 200, "{}");
        Server.Seed("GET", "/employee/v1/attendance_corrections", new
        {
            total = 21,
            items = new[] { new { correctionId = 3, attendanceDate = "2024-05-01", reason = "quên", requestedAt = "2024-05-02T08:00:00" } }
        });

        // The time 14:30 must not leak into the request: only "selectedDate=2024-05-01" is sent.
        var day = await _attendance.GetAttendanceHistoryAsync(7, new DateTime(2024, 5, 1, 14, 30, 0));
        var sent = await _attendance.SubmitAttendanceCorrectionAsync(new AttendanceCorrectionRequestDto
        {
            EmployeeId = "7", CorrectedCheckInTime = "2024-05-01T08:00:00+07:00", Reason = "Quên chấm công"
        });
        var history = await _attendance.GetAttendanceCorrectionsAsync(7, "APPROVED", 2);

        Assert.Equal("employeeId=7&selectedDate=2024-05-01", Server.Last("GET", "attendance_history")!.Query);
        Assert.Empty(day!.Records);
        var body = Body(Server.Last("POST", "attendance_correction"));
        Assert.True(sent);
        // No AttendanceRecordId was set, so the body must have no such key. The corrected time
        // string with its +07:00 offset must pass through unchanged.
        Assert.False(body.AsObject().ContainsKey("attendanceRecordId"));
        Assert.Equal("2024-05-01T08:00:00+07:00", (string)body["correctedCheckInTime"]!);
        // Status and page come from the call, while the limit of 20 comes from the service itself.
        Assert.Equal("employeeId=7&status=APPROVED&page=2&limit=20", Server.Last("GET", "attendance_corrections")!.Query);
        Assert.Equal(21, history!.Total);
        Assert.Equal("quên", Assert.Single(history.Items).Reason);
    }

    [Fact]
    public async Task A_leave_request_carries_the_pin_and_a_refusal_keeps_its_status_and_message()
    {
        // A 422 answer with a JSON message. The third tuple item must carry that message text.
        Server.Seed("POST", "/employee/v1/submit_leave_request", 422, "{\"message\":\"Insufficient leave balance\"}");
        var dto = new SubmitLeaveRequestDto
        {
            EmployeeId = 7, Passcode = "1234", LeaveType = "SICK", LeaveFromDate = "2024-05-06", LeaveToDate = "2024-05-08", LeaveDaysCount = 3
        };

        var (ok, status, error) = await _attendance.SubmitLeaveRequestAsync(dto);

        var sent = Body(Server.Last("POST", "submit_leave_request"));
        Assert.Equal("1234", (string)sent["passcode"]!);
        Assert.Equal(3, (double)sent["leaveDaysCount"]!);
        Assert.Equal("2024-05-06", (string)sent["leaveFromDate"]!);
        // The DTO sets no time slot, so leaveTimeSlot must be left out of the body.
        Assert.False(sent.AsObject().ContainsKey("leaveTimeSlot"));
        Assert.Equal((false, 422), (ok, status));
        Assert.Contains("Insufficient", error);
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
        // LeaveTypeText and StatusText turn the codes ANNUAL and APPROVED into the expected
        // display labels.
        Assert.Equal("Nghỉ phép năm", item.LeaveTypeText);
        Assert.Equal("Đã duyệt", item.StatusText);
    }

    [Fact]
    public async Task The_month_schedule_is_asked_per_month_and_its_shifts_resolve_to_their_templates()
    {
        Server.Seed("GET", "/employee/v1/employee-shifts",
            new[] { new { id = 11, name = "Sáng", shiftStartTime = "08:00:00", shiftEndTime = "12:00:00" } });
        // The schedule arrives wrapped in "data". One date has a time part and one does not, and
        // both must give DateKey "2024-05-06".
        Server.Seed("GET", "/employee/v1/employee-schedule", new
        {
            data = new object[]
            {
                new { id = 1, scheduleDate = "2024-05-06T00:00:00", shiftStartTime = "08:00", shiftEndTime = "12:00" },
                new { id = 2, scheduleDate = "2024-05-06", shiftStartTime = "22:00", shiftEndTime = "06:00" }
            }
        });

        var templates = await _attendance.GetEmployeeShiftsAsync(7);
        var month = await _attendance.GetEmployeeSchedulesAsync(7, 5, 2024);

        Assert.Equal("employeeId=7&month=5&year=2024", Server.Last("GET", "employee-schedule")!.Query);
        Assert.All(month!, s => Assert.Equal("2024-05-06", s.DateKey));
        // The template stores "08:00:00" and the schedule stores "08:00", yet they must match. The
        // 22:00–06:00 entry matches no template.
        Assert.Equal(11, ScheduleTime.ResolveTemplate(month![0], templates)!.Id);
        Assert.Null(ScheduleTime.ResolveTemplate(month[1], templates));
        Assert.True(ScheduleTime.IsOvernight(month[1].ShiftStartTime, month[1].ShiftEndTime));
        // 08:00–12:00 is 240 minutes, and 22:00–06:00 crosses midnight for 480 minutes: 240 + 480
        // = 720.
        Assert.Equal(720, month.Sum(s => ScheduleTime.GetShiftMinutes(s.ShiftStartTime, s.ShiftEndTime)));
    }

    [Fact]
    public async Task A_shift_is_saved_for_the_employee_and_deleted_by_its_id()
    {
        // The save is refused with 422 and a message; the delete gets 204 with an empty body,
        // which must still count as deleted.
        Server.Seed("POST", "/employee/v1/save-schedule", 422, "{\"message\":\"Trùng ca\"}");
        Server.Seed("DELETE", "/employee/v1/delete-schedule/5", 204, "");
        var dto = new SaveEmployeeScheduleDto { EmployeeId = 7, ScheduleDate = "2024-05-06", ShiftStartTime = "22:00", ShiftEndTime = "06:00", EmployeeShiftId = 11 };

        var saved = await _attendance.SaveEmployeeScheduleAsync(dto);
        var deleted = await _attendance.DeleteEmployeeScheduleAsync(5, 7);

        var sent = Server.Last("POST", "save-schedule")!;
        // The employee id travels in the query string of both the save and the delete, besides
        // employeeShiftId in the saved body.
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
        // The lambda reads this tuple each time it is called. Reassigning it further down changes
        // what the next save returns.
        var answer = (ok: false, error: (string?)"Trùng ca");
        var vm = new ShiftEditorDialogVM(new DateTime(2024, 5, 6), "Thứ Hai, 06/05/2024", null, templates,
            p => { payloads.Add(p); return Task.FromResult(answer); });
        bool? closed = null;
        // closed stays null until RequestClose fires, so null means the dialog was never asked to
        // close.
        vm.RequestClose += saved => closed = saved;

        // With null as the third argument, the only template's chip starts selected, and
        // StartInput shows its start as "08:00", without seconds.
        Assert.True(vm.Chips[0].IsSelected);
        Assert.Equal("08:00", vm.StartInput);
        // Hour 25 is out of range: the start is flagged, an error is shown, and Submit is
        // disabled.
        vm.StartInput = "25:00";
        Assert.True(vm.IsStartInvalid);
        Assert.StartsWith("Giờ không hợp lệ", vm.TimeError);
        Assert.False(vm.SubmitCommand.CanExecute(null));
        // "12h" parses as 12:00, which equals the template end of 12:00, so the error changes to
        // the equal-times message.
        vm.StartInput = "12h";
        Assert.Equal("Giờ kết thúc phải khác giờ bắt đầu.", vm.TimeError);
        Assert.False(vm.SubmitCommand.CanExecute(null));

        // Bare hours "22" and "6" are accepted and shown back as "22:00" and "06:00". No template
        // has those times, so the last chip becomes the selected one. The meta text names 07/05,
        // the day after 06/05, as the end day.
        vm.StartInput = "22";
        vm.EndInput = "6";
        vm.Notes = " ca đêm ";
        Assert.True(vm.Chips[^1].IsSelected);
        Assert.Contains("Ca qua đêm, kết thúc 06:00 ngày 07/05", vm.MetaText);
        // The first save fails. The payload carries the notes trimmed, the inputs stay as typed,
        // and the error is shown, but RequestClose is not raised.
        await vm.SubmitCommand.ExecuteAsync(null);

        Assert.Equal(new ShiftEditorPayload(null, "22:00", "06:00", "ca đêm"), Assert.Single(payloads));
        Assert.Equal("22:00", vm.StartInput);
        Assert.Equal("Trùng ca", vm.ErrorMessage);
        Assert.Null(closed);
        // After the answer is switched to success, the same command closes the dialog with true.
        answer = (true, null);
        await vm.SubmitCommand.ExecuteAsync(null);
        Assert.True(closed);
    }

    // ── Rules held by the pages' view models, made without their WPF page navigator ──

    private static T PageVM<T>() => (T)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(T));

    [Fact]
    public void Leave_days_count_slots_in_quarter_days_and_ranges_inclusively()
    {
        // The view model is made with GetUninitializedObject, so neither its constructor nor its
        // field initialisers run. Only setters and computed properties that work without them are
        // used.
        var vm = PageVM<Ralvelia.ViewModels.PageViewModels.XinNghiPhepPageVM>();

        // Expected counts: MORNING gives 0.5. CUSTOM 08–11 (3 h) gives 0.5, 08–13 (5 h) gives
        // 0.75, 08–09 (1 h) gives 0.25, and 08–18 gives a full day, 1.
        vm.SelectedSlot = "MORNING";
        Assert.Equal(0.5, vm.LeaveDaysCount);
        vm.SelectedSlot = "CUSTOM";
        vm.CustomFromTime = DateTime.Today.AddHours(8);
        vm.CustomToTime = DateTime.Today.AddHours(11);
        Assert.Equal(0.5, vm.LeaveDaysCount);
        vm.CustomToTime = DateTime.Today.AddHours(13);
        Assert.Equal(0.75, vm.LeaveDaysCount);
        vm.CustomToTime = DateTime.Today.AddHours(9);
        Assert.Equal(0.25, vm.LeaveDaysCount);
        vm.CustomToTime = DateTime.Today.AddHours(18);
        Assert.Equal(1, vm.LeaveDaysCount);

        // Index 1 counts a date range, both ends included: 30 May, 31 May, 1 June and 2 June make
        // 4. An end before the start gives 0 and blocks submitting.
        vm.SelectedDurationIndex = 1;
        vm.MultiFromDate = new DateTime(2024, 5, 30);
        vm.MultiToDate = new DateTime(2024, 6, 2);
        Assert.Equal(4, vm.LeaveDaysCount);
        vm.MultiToDate = new DateTime(2024, 5, 29);
        Assert.Equal(0, vm.LeaveDaysCount);
        Assert.False(vm.CanSubmit);
    }

    [Fact]
    public void Records_of_the_last_7_days_can_be_corrected_and_a_make_up_entry_is_for_past_days_only()
    {
        var vm = PageVM<Ralvelia.ViewModels.PageViewModels.ChamCongActionPageVM>();

        // Today can be edited but allows no make-up entry. Seven days back allows both, and one
        // more step back (eight days) allows neither.
        vm.SelectedDate = DateTime.Today;
        Assert.True(vm.CanEditRecords);
        Assert.False(vm.CanCreateMakeup);
        vm.SelectedDate = DateTime.Today.AddDays(-7);
        Assert.True(vm.CanEditRecords && vm.CanCreateMakeup);
        vm.PrevDayCommand.Execute(null);
        Assert.False(vm.CanEditRecords || vm.CanCreateMakeup);
    }
}
