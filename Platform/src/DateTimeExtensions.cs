/*
 * Clamps dates to optional bounds, truncates them to a time step or a block of months, attaches a
 * local offset that resolves ambiguous daylight-saving hours, and locates times within a
 * Monday-based week through the DayOfWeek overload.
 */
using System;
using System.Linq;

namespace Platform;

public static class DateTimeExtensions {
    public static DateTime Limit(this DateTime source, DateTime? min, DateTime? max) {
        // Min is tested first, so if min is later than max, values below min return min and all
        // others return max.
        if(min != null && source < min)
            return min.Value;
        if(max != null && source > max)
            return max.Value;
        return source;
    }

    public static DateTime? Limit(this DateTime? source, DateTime? min, DateTime? max) {
        if(source == null)
            return null;
        if(min != null && source < min)
            return min.Value;
        if(max != null && source > max)
            return max.Value;
        return source;
    }

    public static DateTime WithPrecision(this DateTime source, TimeSpan round) {
        // Floors to a multiple of round counted from DateTime.MinValue and keeps the Kind: a
        // 15-minute round turns 10:37:20 into 10:30:00, and a zero round throws
        // DivideByZeroException.
        return new DateTime(source.Ticks - source.Ticks % round.Ticks, source.Kind);
    }

    public static DateTime WithPrecision(this DateTime source, int months = 1) {
        // Counts months from year 0 and floors them to a multiple of months: with 3, 15 Aug 2023
        // gives 24283, which floors to 24282, returned as 1 July 2023 at midnight.
        int month = (source.Year * 12 + source.Month - 1);
        int response = (month - (month % (months)));
        return new DateTime(response / 12, 1 + response % 12, 1, 0, 0, 0, source.Kind);
    }

    public static DateTimeOffset ToLocalDateTimeOffset(this DateTime datetime, bool preferFirst) {
        if(datetime.Kind == DateTimeKind.Utc || !TimeZoneInfo.Local.IsAmbiguousTime(datetime))
            return new DateTimeOffset(datetime);
        TimeSpan[] offsets = TimeZoneInfo.Local.GetAmbiguousTimeOffsets(datetime);
        // The kind is cleared because DateTimeOffset rejects a Local value whose offset differs
        // from the current local offset.
        return new DateTimeOffset(DateTime.SpecifyKind(datetime, DateTimeKind.Unspecified), preferFirst ? offsets.FirstOrDefault() : offsets.LastOrDefault());
    }

    public static DateTimeOffset? ToLocalDateTimeOffset(this DateTime? datetime, bool preferFirst) {
        if(datetime == null)
            return null;
        return datetime.Value.ToLocalDateTimeOffset(preferFirst);
    }

    public static TimeSpan GetTimeOfWeek(this DateTime date) {
        return date.TimeOfDay + date.DayOfWeek.GetTimeOfWeek();
    }

    public static DateTime GetDateOfWeek(this DateTime date) {
        return date.Date - date.DayOfWeek.GetTimeOfWeek();
    }

    /// <summary>
    /// The time from the start of the week (Monday, as in ISO 8601) to the start of the day.
    /// </summary>
    public static TimeSpan GetTimeOfWeek(this DayOfWeek day) {
        return TimeSpan.FromDays(((int)day + 6) % 7);
    }
}
