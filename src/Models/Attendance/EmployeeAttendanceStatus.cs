/*
 * Holds an employee's current attendance state as read from JSON: whether a check-in is still
 * open, the raw check-in and check-out time strings, their record ids and optional photo URLs.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Attendance;

public class EmployeeAttendanceStatus
{
    [JsonPropertyName("hasOpenCheckIn")]
    public bool HasOpenCheckIn { get; set; }

    [JsonPropertyName("checkInTime")]
    public string? CheckInTime { get; set; }

    [JsonPropertyName("checkOutTime")]
    public string? CheckOutTime { get; set; }

    /// <summary>
    /// Typed as object so the id deserializes whatever JSON form it takes; System.Text.Json places
    /// a JsonElement in object properties.
    /// </summary>
    [JsonPropertyName("checkInRecordId")]
    public object? CheckInRecordId { get; set; }

    [JsonPropertyName("checkOutRecordId")]
    public object? CheckOutRecordId { get; set; }

    /// <summary>Check-in photo URL (if backend returns it).</summary>
    [JsonPropertyName("checkInImageUrl")]
    public string? CheckInImageUrl { get; set; }

    [JsonPropertyName("checkOutImageUrl")]
    public string? CheckOutImageUrl { get; set; }
}
