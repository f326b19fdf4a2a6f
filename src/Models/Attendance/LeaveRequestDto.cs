/*
 * Models leave requests in both directions. LeaveRequestDto holds one request from the backend and
 * adds read-only display properties that turn status, type and slot codes into Vietnamese labels,
 * pick a status color, and format the date range, day count and submission time. The history
 * response wraps one page of those requests together with a leave balance. The submit and passcode
 * payloads are the shapes sent back.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Attendance;

public class LeaveRequestDto
{
    /// <summary>
    /// Ids are typed object so numeric or string JSON ids both deserialize; they default to an
    /// empty string until set.
    /// </summary>
    [JsonPropertyName("leaveRequestId")]
    public object LeaveRequestId { get; set; } = "";

    [JsonPropertyName("employeeId")]
    public object EmployeeId { get; set; } = "";

    [JsonPropertyName("totalDaysRequested")]
    public double TotalDaysRequested { get; set; }

    [JsonPropertyName("leaveDaysCount")]
    public double? LeaveDaysCount { get; set; }

    [JsonPropertyName("leaveTimeSlot")]
    public string? LeaveTimeSlot { get; set; }

    [JsonPropertyName("leaveType")]
    public string LeaveType { get; set; } = "";

    [JsonPropertyName("leaveFromDate")]
    public string LeaveFromDate { get; set; } = "";

    [JsonPropertyName("leaveToDate")]
    public string LeaveToDate { get; set; } = "";

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("reviewedBy")]
    public string? ReviewedBy { get; set; }

    [JsonPropertyName("reviewNote")]
    public string? ReviewNote { get; set; }

    [JsonPropertyName("submittedAt")]
    public string? SubmittedAt { get; set; }

    [JsonPropertyName("reviewedAt")]
    public string? ReviewedAt { get; set; }

    /// <summary>
    /// Uses leaveDaysCount when the backend sends it; otherwise it falls back to
    /// totalDaysRequested.
    /// </summary>
    public double DaysCount => LeaveDaysCount ?? TotalDaysRequested;

    /// <summary>
    /// Any code not listed is shown as the raw code, so new backend codes still display.
    /// </summary>
    public string LeaveTypeText => LeaveType switch
    {
        "ANNUAL" => "Nghỉ phép năm",
        "SICK" => "Nghỉ bệnh",
        "PERSONAL" => "Lý do khác",
        _ => LeaveType
    };

    public string StatusText => Status switch
    {
        "PENDING" => "Chờ duyệt",
        "APPROVED" => "Đã duyệt",
        "REJECTED" => "Từ chối",
        _ => Status
    };

    /// <summary>
    /// Returns a hex color string for binding; an unknown status gets grey "#888".
    /// </summary>
    public string StatusColor => Status switch
    {
        "PENDING" => "#f59e0b",
        "APPROVED" => "#3c903f",
        "REJECTED" => "#df2c20",
        _ => "#888"
    };

    public string LeaveRangeFormatted
    {
        get
        {
            // Whether to show times is decided from the from-date alone: a 'T' or anything longer
            // than a bare ten-character date counts as carrying a time.
            var hasTime = LeaveFromDate.Contains('T') || LeaveFromDate.Length > 10;
            // If either end fails to parse, the result is an empty string rather than a partial
            // range.
            if (!DateTime.TryParse(LeaveFromDate, out var from) ||
                !DateTime.TryParse(LeaveToDate, out var to))
                return "";
            // Both ends are converted before the days are compared. A string without an offset
            // parses with Unspecified kind, which ToLocalTime treats as UTC, so a range can land
            // on a different local day.
            from = from.ToLocalTime();
            to = to.ToLocalTime();
            // A same-day range shows one full date, with an HH:mm–HH:mm span when times are
            // present; multi-day ranges show day/month, an arrow, then the full end date.
            if (from.Date == to.Date)
            {
                return hasTime
                    ? $"{from:dd/MM/yyyy} · {from:HH:mm}–{to:HH:mm}"
                    : $"{from:dd/MM/yyyy}";
            }
            return hasTime
                ? $"{from:dd/MM HH:mm} → {to:dd/MM/yyyy HH:mm}"
                : $"{from:dd/MM} → {to:dd/MM/yyyy}";
        }
    }

    public string DaysCountText
    {
        get
        {
            // The 0.## format drops trailing zeros: 2.0 prints as "2" and 1.5 as "1.5", with the
            // decimal separator taken from the current culture.
            var days = $"{DaysCount:0.##} ngày";
            if (string.IsNullOrEmpty(LeaveTimeSlot))
                return days;
            // Unknown slot codes map to an empty string, and the slot suffix is then omitted.
            var slot = LeaveTimeSlot switch
            {
                "FULL_DAY" => "Cả ngày",
                "MORNING" => "Buổi sáng",
                "AFTERNOON" => "Buổi chiều",
                _ => ""
            };
            return string.IsNullOrEmpty(slot) ? days : $"{days} · {slot}";
        }
    }

    public string SubmittedAtFormatted
    {
        get
        {
            // A missing or unparseable timestamp yields an empty string, so nothing is shown.
            if (string.IsNullOrEmpty(SubmittedAt) ||
                !DateTime.TryParse(SubmittedAt, out var dt))
                return "";
            return $"Gửi lúc {dt.ToLocalTime():HH:mm · dd/MM/yyyy}";
        }
    }
}

public class LeaveRequestHistoryResponse
{
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("page")]
    public int Page { get; set; }

    [JsonPropertyName("limit")]
    public int Limit { get; set; }

    [JsonPropertyName("items")]
    public List<LeaveRequestDto> Items { get; set; } = new();

    [JsonPropertyName("leaveBalance")]
    public LeaveBalance? LeaveBalance { get; set; }
}

public class SubmitLeaveRequestDto
{
    [JsonPropertyName("employeeId")]
    public int EmployeeId { get; set; }

    [JsonPropertyName("leaveType")]
    public string LeaveType { get; set; } = "";

    [JsonPropertyName("leaveFromDate")]
    public string LeaveFromDate { get; set; } = "";

    [JsonPropertyName("leaveToDate")]
    public string LeaveToDate { get; set; } = "";

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("leaveDaysCount")]
    public double LeaveDaysCount { get; set; }

    [JsonPropertyName("leaveTimeSlot")]
    public string? LeaveTimeSlot { get; set; }

    [JsonPropertyName("skipApproval")]
    public bool SkipApproval { get; set; }

    /// <summary>
    /// Defaults to an empty string, so it is serialized as "" unless it is explicitly set to null.
    /// </summary>
    [JsonPropertyName("passcode")]
    public string? Passcode { get; set; } = "";
}

public class VerifyPasscodeDto
{
    [JsonPropertyName("employeeId")]
    public int EmployeeId { get; set; }

    [JsonPropertyName("passcode")]
    public string Passcode { get; set; } = "";
}
