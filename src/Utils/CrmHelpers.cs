/*
 * Parses time strings into local times or dates, places a clock time on a given day, moves a
 * check-out past midnight onto the next day, and formats day-offset badges and clock labels. The
 * string overloads parse first and then reuse the DateTime versions. The records below only hold
 * display values.
 */
using System;

namespace Ralvelia.Utils;

public static class AttendanceTimeUtils
{
    public static DateTime? ParseLocal(string? iso)
    {
        return string.IsNullOrEmpty(iso) || !DateTime.TryParse(iso, out var value) ? null : value.ToLocalTime();
    }

    public static DateTime? ParseDate(string? date)
    {
        return string.IsNullOrEmpty(date) || !DateTime.TryParse(date, out var value) ? null : value.Date;
    }

    public static int DayOffset(DateTime baseTime, DateTime target)
    {
        // Only calendar dates are compared, so 23:50 to 00:10 the next day gives 1, and an earlier
        // target gives a negative count.
        return (int)(target.Date - baseTime.Date).TotalDays;
    }

    public static DateTime AtTimeOfDay(DateTime day, DateTime time)
    {
        // Seconds and smaller units are dropped.
        return day.Date.Add(new TimeSpan(time.Hour, time.Minute, 0));
    }

    public static DateTime ResolveCheckOut(DateTime checkIn, DateTime outTime)
    {
        var sameDay = AtTimeOfDay(checkIn, outTime);
        // Check-in 22:00 and out 06:00 give 06:00 the next day. An equal time stays on the same
        // day.
        return sameDay < checkIn ? sameDay.AddDays(1) : sameDay;
    }

    public static string? NextDayBadge(DateTime? baseTime, DateTime? target)
    {
        if (baseTime == null || target == null)
        {
            return null;
        }

        var offset = DayOffset(baseTime.Value, target.Value);
        // Zero or negative offsets give no badge.
        return offset > 0 ? $"+{offset}" : null;
    }

    public static string? NextDayBadge(string? baseIso, string? targetIso)
    {
        return NextDayBadge(ParseLocal(baseIso), ParseLocal(targetIso));
    }

    public static string FmtClockWithDate(DateTime dt)
    {
        return dt.Date == DateTime.Today ? dt.ToString("HH:mm") : dt.ToString("HH:mm dd/MM");
    }

    public static string FmtClockWithDate(string? iso)
    {
        var dt = ParseLocal(iso);
        // Empty or unparsable input gives an empty string.
        return dt is null ? "" : FmtClockWithDate(dt.Value);
    }
}

public sealed record CrmOrderBucket(string Id, string Label, int From, int? To, string Color);
public sealed record CrmOrderSourceInfo(string Label, string Color);
public sealed record CrmMemberTier(string Level, string Name, string Field, string Color, string Description, string Icon, string CardBackground, string BadgeImage);
public sealed record CrmTierProgress(CrmMemberTier NextTier, decimal Remaining, double Ratio);
public sealed record CrmMessageStatus(bool Success, string Message);
public sealed record CrmKeyValue(string Key, string Value);
public sealed record CrmRewardBadge(string Label, string Color, string Background);
