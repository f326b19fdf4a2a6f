/*
 * Provides helpers for shift times held as "HH:mm" strings, possibly with trailing seconds. They
 * trim times to five characters, parse loose user input, detect overnight shifts, compute and
 * format shift length, match schedule entries to templates and choose display colors. Comparisons
 * depend on the zero-padded HH:mm form, where ordinal string order matches time order.
 */
namespace Ralvelia.Models.Attendance;

public static class ScheduleTime
{
    public const string CustomShiftColor = "#64748B";

    private static readonly string[] ShiftPalette =
    [
        "#394ACB",
        "#0E9F6E",
        "#E8590C",
        "#9C36B5",
        "#0C8599",
    ];

    public static string ToHHmm(string? time)
    {
        if (string.IsNullOrEmpty(time))
            return "";
        // Keeps the first five characters, so "08:30:00" becomes "08:30"; shorter values pass
        // through as they are.
        return time.Length <= 5 ? time : time[..5];
    }

    /// <summary>
    /// "8", "11:30", "9h" → "08:00" / "11:30". null if unparseable.
    /// </summary>
    public static string? TryParseTimeInput(string? input)
    {
        var raw = (input?.Trim() ?? "").Replace('h', ':').Replace('H', ':').Replace('.', ':');
        if (raw == "")
            return null;

        string? hourPart;
        string? rest;
        var sep = raw.IndexOf(':');
        if (sep >= 0)
        {
            hourPart = raw[..sep];
            rest = raw[(sep + 1)..];
        }
        else
        {
            // Without a separator, the last two digits are minutes when the input is longer than
            // two characters: "830" gives hour "8" and minutes "30". One or two digits are hours
            // only.
            hourPart = raw.Length <= 2 ? raw : raw[..^2];
            rest = raw.Length <= 2 ? "" : raw[^2..];
        }

        // Requires one or two hour digits and at most two minute digits. For example, "9:5" passes
        // and becomes "09:05", while "123:4" fails on hour length.
        if (hourPart is not { Length: 1 or 2 } ||
            rest is not { Length: <= 2 } ||
            !hourPart.All(char.IsDigit) ||
            !rest.All(char.IsDigit))
        {
            return null;
        }

        var hour = int.Parse(hourPart);
        var minute = rest == "" ? 0 : int.Parse(rest);
        if (hour > 23 || minute > 59)
            return null;
        return $"{hour:00}:{minute:00}";
    }

    public static bool IsOvernight(string? start, string? end)
    {
        if (string.IsNullOrEmpty(start) || string.IsNullOrEmpty(end))
            return false;
        // Ordinal comparison is valid only for zero-padded values. An end equal to or before the
        // start counts as overnight, so "22:00"–"06:00" and equal times both wrap.
        return string.CompareOrdinal(ToHHmm(end), ToHHmm(start)) <= 0;
    }

    /// <summary>Shift length in minutes; overnight wraps to next day.</summary>
    public static int GetShiftMinutes(string? start, string? end)
    {
        if (!TryParseMinutes(start, out var sm) || !TryParseMinutes(end, out var em))
            return 0;
        var d = em - sm;
        // A zero or negative difference adds a day: 22:00 to 06:00 gives -960 + 1440 = 480
        // minutes, and equal start and end give 1440.
        if (d <= 0)
            d += 24 * 60;
        return d;
    }

    public static string FormatDuration(int minutes)
    {
        var h = minutes / 60;
        var m = minutes % 60;
        // Whole hours print as "8 giờ"; otherwise 450 minutes prints as "7g30".
        return m == 0 ? $"{h} giờ" : $"{h}g{m:00}";
    }

    public static EmployeeShiftDto? FindTemplateByTime(
        IEnumerable<EmployeeShiftDto> templates, string? start, string? end) =>
        templates.FirstOrDefault(tpl =>
            ToHHmm(tpl.ShiftStartTime) == ToHHmm(start) &&
            ToHHmm(tpl.ShiftEndTime) == ToHHmm(end));

    public static EmployeeShiftDto? ResolveTemplate(
        EmployeeScheduleDto item,
        IList<EmployeeShiftDto> templates)
    {
        // Looks up by shift id first. If the id is null or matches no template, it falls back to
        // the first template with the same trimmed start and end times.
        EmployeeShiftDto? tpl = item.EmployeeShiftId != null
            ? templates.FirstOrDefault(t => t.Id == item.EmployeeShiftId)
            : null;
        tpl ??= FindTemplateByTime(templates, item.ShiftStartTime, item.ShiftEndTime);
        return tpl;
    }

    /// <summary>Per-fetch color; null id = custom shift.</summary>
    public static string GetShiftColor(long? employeeShiftId, IList<long> shiftIds)
    {
        if (employeeShiftId == null)
            return CustomShiftColor;
        var idx = shiftIds.IndexOf(employeeShiftId.Value);
        // The id's position in shiftIds picks the palette slot, so colors follow that list's
        // order. An id not in the list uses its absolute value instead: id 7 gives slot 7 % 5 = 2.
        var paletteIndex = idx >= 0 ? (long)idx : Math.Abs(employeeShiftId.Value);
        return ShiftPalette[paletteIndex % ShiftPalette.Length];
    }

    private static bool TryParseMinutes(string? time, out int minutes)
    {
        minutes = 0;
        // Any value that does not split into exactly two numeric parts fails, which makes
        // GetShiftMinutes return 0.
        var parts = ToHHmm(time).Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out var h) || !int.TryParse(parts[1], out var m))
            return false;
        minutes = h * 60 + m;
        return true;
    }
}
