/*
 * Request body for a check-in, holding the employee id, an optional passcode, a photo key and
 * coordinates. Passcode is left out of the JSON when null, while the other nullable fields are
 * written as null.
 */
using System.Text.Json.Serialization;

namespace Ralvelia.Models.Attendance;

public class CheckInDto
{
    [JsonPropertyName("employeeId")]
    public int EmployeeId { get; set; }

    [JsonPropertyName("passcode")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Passcode { get; set; }

    [JsonPropertyName("imageKey")]
    public string? ImageKey { get; set; }

    [JsonPropertyName("latitude")]
    public double? Latitude { get; set; }

    [JsonPropertyName("longitude")]
    public double? Longitude { get; set; }
}
