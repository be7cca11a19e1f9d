/*
 * Reads and writes ISO 8601 duration text such as PT1H30M as a TimeSpan. TryParse walks the text
 * one character at a time, buffering digits and passing each buffered number to AddToTimeSpan when
 * a unit letter arrives. Parse wraps TryParse with an exception, and Format writes days, hours,
 * minutes and seconds. Years and months are approximated as 365 and 30 days, so they are only
 * read, never written.
 */
using System.Globalization;
using System.Text;

namespace Platform.Converters;

public static class Iso8601DurationConverter
{
    /// <summary>
    /// duration must not be null. A leading sign applies to every unit, so -P1DT2H30M sums -86400,
    /// -7200 and -1800 seconds. On false, timeSpan may already hold the units read before the
    /// failure.
    /// </summary>
    public static bool TryParse(string duration, out TimeSpan timeSpan)
    {
        timeSpan = default;

        // Anything shorter than P0D is rejected, so P1 fails while PT1S passes.
        if (duration.Length < 3)
            return false;

        double sign = duration[0] == '-' ? -1 : 1;
        if (duration[0] == '-' || duration[0] == '+')
            duration = duration[1..];

        if (duration[0] != 'P')
            return false;

        var inTime = false;
        var buffer = new StringBuilder();

        foreach (var current in duration.Skip(1))
        {
            if (char.IsDigit(current))
            {
                buffer.Append(current);
                continue;
            }

            // Unit letters are case-sensitive. Date letters must come before T, and H and S need
            // T, but nothing else checks order and repeats add up, so P1D1D gives two days.
            switch (current)
            {
                case ',':
                case '.':
                    buffer.Append('.');
                    break;

                case 'T':
                    inTime = true;
                    break;

                case 'Y':
                    if (!inTime && AddToTimeSpan(buffer, 365 * 24 * 3600.0 * sign, ref timeSpan))
                        break;

                    return false;

                case 'W':
                    if (!inTime && AddToTimeSpan(buffer, 7 * 24 * 3600.0 * sign, ref timeSpan))
                        break;

                    return false;

                case 'D':
                    if (!inTime && AddToTimeSpan(buffer, 24 * 3600.0 * sign, ref timeSpan))
                        break;

                    return false;

                case 'M':
                    // M means 30 days before T and 60 seconds after it.
                    if (!inTime && AddToTimeSpan(buffer, 30 * 24 * 3600.0 * sign, ref timeSpan))
                        break;

                    if (inTime && AddToTimeSpan(buffer, 60 * sign, ref timeSpan))
                        break;

                    return false;

                case 'H':
                    if (inTime && AddToTimeSpan(buffer, 3600.0 * sign, ref timeSpan))
                        break;

                    return false;

                case 'S':
                    if (inTime && AddToTimeSpan(buffer, 1 * sign, ref timeSpan))
                        break;

                    return false;

                default:
                    return false;
            }
        }
        // Digits left without a unit letter fail the parse, so P1D2 is rejected.
        return (buffer.Length == 0);
    }

    /// <summary>
    /// An empty buffer counts as zero, so PTS parses as zero. Text like 1.2.3 fails, and the buffer
    /// is cleared so the next unit starts fresh.
    /// </summary>
    private static bool AddToTimeSpan(StringBuilder value, double unit, ref TimeSpan timeSpan)
    {
        if (value.Length == 0) { value.Append("0"); }
        if (!double.TryParse(value.ToString(), CultureInfo.InvariantCulture, out double result))
            return false;

        timeSpan += TimeSpan.FromSeconds(unit * result);
        value.Clear();
        return true;
    }

    public static TimeSpan Parse(string duration)
    {
        if (!TryParse(duration, out TimeSpan timeSpan))
        {
            throw new FormatException("ISO 8601 string was not in the proper format.");
        }
        return timeSpan;
    }

    /// <summary>
    /// Writes only D, H, M and S, never years, months or weeks. Zero becomes P0D, whole days have
    /// no T part, and seconds keep their fraction, so one day, two hours and 15.5 seconds gives
    /// P1DT2H15.5S.
    /// </summary>
    public static string Format(TimeSpan timeSpan)
    {
        if (timeSpan == TimeSpan.Zero) return "P0D";

        var result = new StringBuilder();

        if (timeSpan < TimeSpan.Zero)
        {
            result.Append("-");
            timeSpan = -timeSpan;
        }

        result.Append("P");

        if (timeSpan.Days > 0)
        {
            result.Append($"{timeSpan.Days}D");
            timeSpan = timeSpan.Subtract(TimeSpan.FromDays(timeSpan.Days));
        }

        if (timeSpan.TotalSeconds > 0)
            result.Append("T");

        if (timeSpan.Hours > 0)
        {
            result.Append($"{timeSpan.Hours}H");
            timeSpan = timeSpan.Subtract(TimeSpan.FromHours(timeSpan.Hours));
        }

        if (timeSpan.Minutes > 0)
        {
            result.Append($"{timeSpan.Minutes}M");
            timeSpan = timeSpan.Subtract(TimeSpan.FromMinutes(timeSpan.Minutes));
        }

        if (timeSpan.TotalSeconds > 0)
            result.AppendFormat(CultureInfo.InvariantCulture, "{0}S", timeSpan.TotalSeconds);

        return result.ToString();
    }
}
