using System.Text.Json;
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Attendance;

public class EmployeeDetailDto
{
    [JsonPropertyName("employeeId")]
    public object EmployeeId { get; set; } = "";

    /// <summary>
    /// Converts the loosely typed id to int, returning 0 when no form parses. JsonElement covers
    /// the deserialized case; int and long cover ids set in code.
    /// </summary>
    public int GetEmployeeIdInt()
    {
        if (EmployeeId is JsonElement element)
        {
            // GetInt32 throws when the number does not fit in an int.
            if (element.ValueKind == JsonValueKind.Number) return element.GetInt32();
            if (element.ValueKind == JsonValueKind.String && int.TryParse(element.GetString(), out int val)) return val;
        }
        if (EmployeeId is int intVal) return intVal;
        // A long beyond the int range is truncated by this cast rather than rejected.
        if (EmployeeId is long longVal) return (int)longVal;
        // The last resort parses the text form. A null id gives a null string, which fails to
        // parse and returns 0.
        if (int.TryParse(EmployeeId?.ToString(), out int res)) return res;
        return 0;
    }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("avatarPresignedUrl")]
    public string? AvatarPresignedUrl { get; set; }

    [JsonPropertyName("isShared")]
    public bool? IsShared { get; set; }

    [JsonPropertyName("currentShift")]
    public ShiftInfo? CurrentShift { get; set; }

    /// <summary>
    /// Danh sách TẤT CẢ ca trực hôm nay của NV (cùng cách Angular vẫn áp ShiftSelectionComponent mỗi lần
    /// phát hiện mặt — danh sách gồm CẢ ca đã đóng, như Angular Object.keys(employee.currentShifts)).
    /// </summary>
    [JsonPropertyName("currentShifts")]
    public List<ShiftInfo>? CurrentShifts { get; set; }

    /// <summary>
    /// Trả về danh sách ca hôm nay CHO MÀN ShiftSelection: ưu tiên <see cref="CurrentShifts"/> (toàn bộ
    /// ca trong ngày, có đủ ca đã đóng — cần để xem nhắc phiếu cũ chưa order); fallback <see cref="CurrentShift"/>
    /// (ca đang mở hoặc ca kế tiếp sẽ mở) cho server cũ không gửi <c>currentShifts</c>.
    /// </summary>
    public List<ShiftInfo> GetTodayShifts()
    {
        // An empty CurrentShifts list counts as absent, so the single CurrentShift is used
        // instead.
        if (CurrentShifts != null && CurrentShifts.Count > 0)
            return CurrentShifts;
        if (CurrentShift != null)
            return new List<ShiftInfo> { CurrentShift };
        // Always returns a list, never null, so callers can iterate without checks.
        return new List<ShiftInfo>();
    }

    [JsonPropertyName("weeklySchedule")]
    public List<WeeklyScheduleItem>? WeeklySchedule { get; set; }

    [JsonPropertyName("leaveBalance")]
    public LeaveBalance? LeaveBalance { get; set; }

    [JsonPropertyName("attendanceStatus")]
    public EmployeeAttendanceStatus? AttendanceStatus { get; set; }
}

public class ShiftInfo
{
    [JsonPropertyName("shiftId")]
    public string? ShiftId { get; set; }

    [JsonPropertyName("shiftName")]
    public string? ShiftName { get; set; }

    [JsonPropertyName("startTime")]
    public string? StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public string? EndTime { get; set; }

    [JsonPropertyName("isWorkingToday")]
    public bool IsWorkingToday { get; set; }
}

public class WeeklyScheduleItem
{
    [JsonPropertyName("dayOfWeek")]
    public string DayOfWeek { get; set; } = "";

    [JsonPropertyName("isOff")]
    public bool IsOff { get; set; }

    [JsonPropertyName("shifts")]
    public List<ScheduleShift>? Shifts { get; set; }

    [JsonPropertyName("shiftId")]
    public string? ShiftId { get; set; }

    [JsonPropertyName("shiftName")]
    public string? ShiftName { get; set; }

    [JsonPropertyName("startTime")]
    public string? StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public string? EndTime { get; set; }
}

public class ScheduleShift
{
    [JsonPropertyName("shiftId")]
    public string? ShiftId { get; set; }

    [JsonPropertyName("shiftName")]
    public string? ShiftName { get; set; }

    [JsonPropertyName("startTime")]
    public string? StartTime { get; set; }

    [JsonPropertyName("endTime")]
    public string? EndTime { get; set; }
}
