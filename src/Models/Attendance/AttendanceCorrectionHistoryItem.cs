/*
 * Describes one attendance correction request read from JSON. It carries the original and
 * corrected check-in and check-out times as raw strings, and adds read-only properties that turn
 * them into display text. All four time views go through FormatTime, which uses
 * AttendanceTimeUtils to parse a timestamp into local time and to add a next-day badge measured
 * against AttendanceDate. Date and timestamp views parse with DateTime.TryParse and fall back to
 * an empty string, or to "--:--" for times, when the value is missing or unparseable.
 */
using System.Text.Json.Serialization;
using Ralvelia.Utils;

namespace Ralvelia.Models.Attendance;

public class AttendanceCorrectionHistoryItem
{
    /// <summary>
    /// Typed object so that either a JSON number or a JSON string id is accepted; System.Text.Json
    /// stores the value as a JsonElement.
    /// </summary>
    [JsonPropertyName("correctionId")]
    public object CorrectionId { get; set; } = "";

    [JsonPropertyName("attendanceRecordId")]
    public object AttendanceRecordId { get; set; } = "";

    [JsonPropertyName("attendanceDate")]
    public string? AttendanceDate { get; set; }

    [JsonPropertyName("employeeId")]
    public object? EmployeeId { get; set; }

    [JsonPropertyName("employeeName")]
    public string? EmployeeName { get; set; }

    [JsonPropertyName("originalCheckInTime")]
    public string? OriginalCheckInTime { get; set; }

    [JsonPropertyName("originalCheckOutTime")]
    public string? OriginalCheckOutTime { get; set; }

    [JsonPropertyName("correctedCheckInTime")]
    public string? CorrectedCheckInTime { get; set; }

    [JsonPropertyName("correctedCheckOutTime")]
    public string? CorrectedCheckOutTime { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    /// <summary>
    /// Read and written as the enum member name, such as "PENDING".
    /// </summary>
    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public CorrectionStatus Status { get; set; }

    [JsonPropertyName("requestedAt")]
    public string? RequestedAt { get; set; }

    [JsonPropertyName("reviewedAt")]
    public string? ReviewedAt { get; set; }

    [JsonPropertyName("reviewedBy")]
    public string? ReviewedBy { get; set; }

    [JsonPropertyName("reviewNote")]
    public string? ReviewNote { get; set; }

    // Computed helpers (UI)
    public string OriginalCheckInFormatted => FormatTime(OriginalCheckInTime, AttendanceDate);
    public string OriginalCheckOutFormatted => FormatTime(OriginalCheckOutTime, AttendanceDate);
    public string CorrectedCheckInFormatted => FormatTime(CorrectedCheckInTime, AttendanceDate);
    public string CorrectedCheckOutFormatted => FormatTime(CorrectedCheckOutTime, AttendanceDate);

    public string AttendanceDateFormatted
    {
        get
        {
            // There is no ToLocalTime here, unlike the two timestamp views below, so the calendar
            // date is shown as parsed.
            if (string.IsNullOrEmpty(AttendanceDate) || !DateTime.TryParse(AttendanceDate, out var dt))
                return "";
            return dt.ToString("dd/MM/yyyy");
        }
    }

    public string RequestedAtFormatted
    {
        get
        {
            if (string.IsNullOrEmpty(RequestedAt) || !DateTime.TryParse(RequestedAt, out var dt))
                return "";
            // A parsed value without a zone offset has unspecified kind, which ToLocalTime treats
            // as UTC before shifting it to the device's zone.
            return dt.ToLocalTime().ToString("HH:mm · dd/MM");
        }
    }

    public string ReviewedAtFormatted
    {
        get
        {
            if (string.IsNullOrEmpty(ReviewedAt) || !DateTime.TryParse(ReviewedAt, out var dt))
                return "";
            return dt.ToLocalTime().ToString("HH:mm · dd/MM");
        }
    }

    public string StatusText => Status switch
    {
        CorrectionStatus.PENDING => "Chờ duyệt",
        CorrectionStatus.APPROVED => "Đã duyệt",
        CorrectionStatus.REJECTED => "Từ chối",
        _ => ""
    };

    /// <summary>
    /// Hex colour strings for the UI; any status outside the three listed gets "#888".
    /// </summary>
    public string StatusColor => Status switch
    {
        CorrectionStatus.PENDING => "#f59e0b",
        CorrectionStatus.APPROVED => "#3c903f",
        CorrectionStatus.REJECTED => "#df2c20",
        _ => "#888"
    };

    /// <summary>
    /// Returns "--:--" when ParseLocal yields null, otherwise local HH:mm, with the badge appended
    /// in parentheses when NextDayBadge returns non-null.
    /// </summary>
    private static string FormatTime(string? iso, string? attendanceDate)
    {
        var local = AttendanceTimeUtils.ParseLocal(iso);
        if (local == null) return "--:--";
        // ParseDate turns the raw attendance date string into the reference day that NextDayBadge
        // compares the local time against.
        var badge = AttendanceTimeUtils.NextDayBadge(AttendanceTimeUtils.ParseDate(attendanceDate), local);
        return badge is null
            ? local.Value.ToString("HH:mm")
            : $"{local.Value:HH:mm} ({badge})";
    }
}
