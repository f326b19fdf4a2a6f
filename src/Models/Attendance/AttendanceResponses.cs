/*
 * Data shapes for attendance, correction, leave-balance and employee-page JSON. Each property is
 * bound by JsonPropertyName to a camelCase key, so System.Text.Json uses those keys whatever
 * naming policy is set. None of the types holds any behaviour.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Attendance;

public class ActiveEmployeeDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("avatarPresignedUrl")]
    public string? AvatarPresignedUrl { get; set; }

    [JsonPropertyName("isShared")]
    public bool IsShared { get; set; }
}

public class AttendanceHistoryResponse
{
    /// <summary>
    /// The list starts empty, so a response that omits records reads as no records rather than
    /// null. An explicit JSON null still sets null.
    /// </summary>
    [JsonPropertyName("records")]
    public List<AttendanceRecordDto> Records { get; set; } = new();
}

public class AttendanceCorrectionRequestDto
{
    [JsonPropertyName("attendanceRecordId")]
    public string? AttendanceRecordId { get; set; }

    [JsonPropertyName("employeeId")]
    public string? EmployeeId { get; set; }

    /// <summary>
    /// Corrected times stay as strings in whatever form the server sends. Nothing here parses or
    /// checks them.
    /// </summary>
    [JsonPropertyName("correctedCheckInTime")]
    public string? CorrectedCheckInTime { get; set; }

    [JsonPropertyName("correctedCheckOutTime")]
    public string? CorrectedCheckOutTime { get; set; }

    [JsonPropertyName("reason")]
    public string? Reason { get; set; }

    [JsonPropertyName("skipApproval")]
    public bool SkipApproval { get; set; }
}

public class AttendanceCorrectionHistoryResponse
{
    [JsonPropertyName("total")]
    public int Total { get; set; }

    [JsonPropertyName("items")]
    public List<AttendanceCorrectionHistoryItem> Items { get; set; } = new();
}

public class AttendanceCorrectionSummary
{
    [JsonPropertyName("status")]
    public string? Status { get; set; }
}

public class LeaveBalance
{
    [JsonPropertyName("totalDays")]
    public double TotalDays { get; set; }

    [JsonPropertyName("usedDays")]
    public double UsedDays { get; set; }

    [JsonPropertyName("remainingDays")]
    public double RemainingDays { get; set; }
}

public class ActiveEmployeePage
{
    /// <summary>
    /// Content starts empty, so a page without content reads as zero employees instead of null.
    /// </summary>
    [JsonPropertyName("content")]
    public List<ActiveEmployeeDto> Content { get; set; } = new();

    [JsonPropertyName("totalElements")]
    public int TotalElements { get; set; }

    [JsonPropertyName("totalPages")]
    public int TotalPages { get; set; }
}
