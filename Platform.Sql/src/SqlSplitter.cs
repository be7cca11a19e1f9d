/*
 * Splits a script into batches on lines holding only GO in any case, restores CRLF line endings,
 * trims each batch and drops empty ones.
 */
using System.Text.RegularExpressions;

namespace Platform.Sql;

public class SqlSplitter
{
    public IEnumerable<string> SplitCommands(string sql)
    {
        sql = sql.Replace("\r\n", "\n").Replace("\r", "\n");
        return Regex.Split(sql, @"^\s*GO\s*$", RegexOptions.IgnoreCase | RegexOptions.Multiline)
                    .Select(s => s.Replace("\n", "\r\n").Trim())
                    .Where(s => !string.IsNullOrEmpty(s))
                    .ToList();
    }
}
