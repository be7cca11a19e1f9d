/*
 * Splits stack trace text into filtered rows and shortens long row arrays.
 */
using System.Linq;

namespace Platform.Logging;

public static class StackTraceExtensions
{
    public static string[] FilterStackTrace(this string stackTrace, params string[] excludeStackTraceRows)
    {
        if (stackTrace == null)
        {
            return null;
        }
        // Line endings are normalised, rows are trimmed and blank rows dropped. A row is excluded
        // when it starts with "at " plus an exclusion prefix, and a "*" entry excludes every row.
        return stackTrace.Replace("\r\n", "\n").Replace("\r", "\n").Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries).Select(e => e.TrimStart()).Where(t => excludeStackTraceRows.Length == 0 || !excludeStackTraceRows.Any(e => t.StartsWith("at " + e) || e == "*")).ToArray();
    }

    public static string[] TrimStackTrace(string[] stackTrace, int? maxLength)
    {
        if (!maxLength.HasValue || stackTrace.Length <= maxLength.Value)
        {
            return stackTrace;
        }
        // Keeps both ends and puts "..." in the middle. With 10 rows and maxLength 4, diff is 3,
        // so rows 0-1 and 8-9 are kept, five entries in all.
        var diff = (stackTrace.Length - maxLength.Value) / 2;
        return stackTrace.Take(stackTrace.Length / 2 - diff).Concat(new string[] { "..." }).Concat(stackTrace.Skip(stackTrace.Length / 2 + diff)).ToArray();
    }
}
