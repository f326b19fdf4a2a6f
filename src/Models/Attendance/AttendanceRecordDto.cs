/*
 * Holds one attendance record from JSON, with check-in and check-out timestamps as strings, photo
 * URLs, worked minutes, a status and an optional summary of its correction request. It adds
 * read-only properties for display. Times are shown as local HH:mm, or as "--:--" when missing or
 * unparseable. The next-day badge compares check-out directly with check-in rather than with a
 * separate attendance date.
 */
using System.Text.Json.Serialization;
using Ralvelia.Utils;

namespace Ralvelia.Models.Attendance;

public class AttendanceRecordDto
{
    [JsonPropertyName("id")]
    public object Id { get; set; } = "";

    [JsonPropertyName("employeeId")]
    public object EmployeeId { get; set; } = "";

    [JsonPropertyName("checkInTime")]
    public string? CheckInTime { get; set; }

    [JsonPropertyName("checkOutTime")]
    public string? CheckOutTime { get; set; }

    [JsonPropertyName("checkInImageUrl")]
    public string? CheckInImageUrl { get; set; }

    [JsonPropertyName("checkOutImageUrl")]
    public string? CheckOutImageUrl { get; set; }

    [JsonPropertyName("totalWorkingMinutes")]
    public int? TotalWorkingMinutes { get; set; }

    [JsonPropertyName("status")]
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public AttendanceRecordStatus Status { get; set; }

    [JsonPropertyName("correctionRequest")]
    public AttendanceCorrectionSummary? CorrectionRequest { get; set; }

    /// <summary>
    /// True when there is no correction, or when its status differs from the exact, case-sensitive
    /// string "PENDING"; a record with a pending request therefore cannot start another.
    /// </summary>
    public bool CanRequestCorrection =>
        CorrectionRequest == null || CorrectionRequest.Status != "PENDING";

    public string CheckInTimeFormatted =>
        string.IsNullOrEmpty(CheckInTime) || !DateTime.TryParse(CheckInTime, out var dt)
            ? "--:--"
            : dt.ToLocalTime().ToString("HH:mm");

    public string CheckOutTimeFormatted =>
        string.IsNullOrEmpty(CheckOutTime) || !DateTime.TryParse(CheckOutTime, out var dt)
            ? "--:--"
            : dt.ToLocalTime().ToString("HH:mm");

    /// <summary>
    /// Badge khi checkout chạy sang ngày hôm sau.
    /// </summary>
    public string? CheckOutDayBadge => Utils.AttendanceTimeUtils.NextDayBadge(CheckInTime, CheckOutTime);

    /// <summary>
    /// Recomputes CheckOutDayBadge on each read; it is true only when NextDayBadge returns
    /// non-null.
    /// </summary>
    public bool HasCheckOutDayBadge => CheckOutDayBadge != null;

    public string StatusText => Status switch
    {
        AttendanceRecordStatus.NORMAL => "Hợp lệ",
        AttendanceRecordStatus.MISSING_CHECKOUT => "Thiếu check-out",
        AttendanceRecordStatus.CORRECTED => "Đã chỉnh sửa",
        AttendanceRecordStatus.PENDING_CORRECTION => "Chờ duyệt chỉnh sửa",
        _ => ""
    };

    /// <summary>
    /// Statuses not listed fall back to "#888".
    /// </summary>
    public string StatusColor => Status switch
    {
        AttendanceRecordStatus.NORMAL => "#3c903f",
        AttendanceRecordStatus.MISSING_CHECKOUT => "#df2c20",
        AttendanceRecordStatus.CORRECTED => "#219af7",
        AttendanceRecordStatus.PENDING_CORRECTION => "#f59e0b",
        _ => "#888"
    };
}
