/*
 * DateTimeOffset versions of the DateTime helpers that keep the source offset, plus a duration
 * measure that turns some negative differences between instants into zero.
 */
using System;

namespace Platform;

public static class DateTimeOffsetExtensions {
    public static DateTimeOffset Limit(this DateTimeOffset source, DateTimeOffset? min, DateTimeOffset? max) {
        if(min != null && source < min)
            return min.Value;
        if(max != null && source > max)
            return max.Value;
        return source;
    }

    public static DateTimeOffset? Limit(this DateTimeOffset? source, DateTimeOffset? min, DateTimeOffset? max) {
        if(source == null)
            return null;
        if(min != null && source < min)
            return min.Value;
        if(max != null && source > max)
            return max.Value;
        return source;
    }

    public static DateTimeOffset WithPrecision(this DateTimeOffset source, TimeSpan round) {
        // Ticks here count wall-clock time, so truncation follows the clock in the source offset
        // rather than UTC.
        return new DateTimeOffset(source.Ticks - source.Ticks % round.Ticks, source.Offset);
    }

    public static DateTimeOffset WithPrecision(this DateTimeOffset source, int months = 1) {
        int month = (source.Year * 12 + source.Month - 1);
        int response = (month - (month % (months)));
        return new DateTimeOffset(response / 12, 1 + response % 12, 1, 0, 0, 0, source.Offset);
    }

    /// <param name="until">When it ends</param>
    /// <param name="start">When it begins</param>
    public static TimeSpan GetDurationSince(this DateTimeOffset until, DateTimeOffset start) {
        TimeSpan duration = until - start;
        // A negative span becomes zero only when the wall clock still moved forward, as across an
        // offset change. For example, start 02:10 +01:00 and until 02:30 +02:00 give -40 minutes,
        // which is returned as zero.
        return duration < TimeSpan.Zero && until.DateTime > start.DateTime
            ? TimeSpan.Zero
            : duration;
    }

    public static TimeSpan? GetDurationSince(this DateTimeOffset? until, DateTimeOffset start) {
        if(until == null)
            return null;
        return until.Value.GetDurationSince(start);
    }
}
