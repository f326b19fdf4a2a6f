/*
 * Defines JSON shapes for shift templates, for per-day schedule entries read from the backend and
 * for the payload that saves an entry. Templates expose a single display name taken from either
 * name field. Entries expose a date-only key. The save payload always writes its shift id and
 * notes, even when they are null.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Attendance;

/// <summary>
/// Shift template. Backend may return shiftName instead of name.
/// </summary>
public class EmployeeShiftDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }

    [JsonPropertyName("shiftName")]
    public string? ShiftName { get; set; }

    [JsonPropertyName("shiftStartTime")]
    public string? ShiftStartTime { get; set; }

    [JsonPropertyName("shiftEndTime")]
    public string? ShiftEndTime { get; set; }

    /// <summary>
    /// Prefers name, then shiftName, and falls back to an empty string so bindings never receive
    /// null.
    /// </summary>
    public string DisplayName => Name ?? ShiftName ?? "";
}

public class EmployeeScheduleDto
{
    [JsonPropertyName("id")]
    public long Id { get; set; }

    [JsonPropertyName("employeeId")]
    public long EmployeeId { get; set; }

    [JsonPropertyName("employeeName")]
    public string? EmployeeName { get; set; }

    [JsonPropertyName("scheduleDate")]
    public string ScheduleDate { get; set; } = "";

    /// <summary>
    /// Keeps the leading ten characters, so a timestamp with a time part is cut to its date-only
    /// prefix; shorter strings pass through unchanged.
    /// </summary>
    public string DateKey =>
        ScheduleDate.Length >= 10 ? ScheduleDate[..10] : ScheduleDate;

    [JsonPropertyName("shiftStartTime")]
    public string? ShiftStartTime { get; set; }

    [JsonPropertyName("shiftEndTime")]
    public string? ShiftEndTime { get; set; }

    [JsonPropertyName("employeeShiftId")]
    public long? EmployeeShiftId { get; set; }

    [JsonPropertyName("notes")]
    public string? Notes { get; set; }

    [JsonPropertyName("onLeave")]
    public bool? OnLeave { get; set; }
}

public class SaveEmployeeScheduleDto
{
    [JsonPropertyName("id")]
    public long? Id { get; set; }

    [JsonPropertyName("employeeId")]
    public int EmployeeId { get; set; }

    [JsonPropertyName("scheduleDate")]
    public string ScheduleDate { get; set; } = "";

    [JsonPropertyName("shiftStartTime")]
    public string ShiftStartTime { get; set; } = "";

    [JsonPropertyName("shiftEndTime")]
    public string ShiftEndTime { get; set; } = "";

    /// <summary>
    /// The Never condition overrides any serializer-wide setting that ignores nulls, so a null id
    /// is written as JSON null rather than dropped.
    /// </summary>
    [JsonPropertyName("employeeShiftId")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public long? EmployeeShiftId { get; set; }

    /// <summary>
    /// Same rule as the shift id: null notes are sent explicitly.
    /// </summary>
    [JsonPropertyName("notes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.Never)]
    public string? Notes { get; set; }
}
