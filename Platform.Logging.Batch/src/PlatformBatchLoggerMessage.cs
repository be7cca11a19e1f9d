using System;
using System.Text;
using Microsoft.Extensions.Logging;

namespace Platform.Logging;

/// <summary>
/// One log entry as it waits in a batch; serialisable to JSON and back (the Http logger posts
/// arrays of it, the remote receiver reads them and stamps Source).
/// </summary>
public class PlatformBatchLoggerMessage
{
    public DateTimeOffset Timestamp { get; set; }

    /// <summary>
    /// Where the entry came from when it was received from another process; null for local entries.
    /// </summary>
    public string? Source { get; set; }

    public string? Category { get; set; }

    public LogLevel LogLevel { get; set; }

    public int EventId { get; set; }

    public string? EventName { get; set; }

    public int ThreadId { get; set; }

    public string? Message { get; set; }

    public PlatformBatchLoggerExceptionDetails? Exception { get; set; }

    public string GetLogLevelString()
    {
        switch (LogLevel)
        {
            case LogLevel.Trace: return "trce";
            case LogLevel.Debug: return "dbug";
            case LogLevel.Information: return "info";
            case LogLevel.Warning: return "warn";
            case LogLevel.Error: return "fail";
            case LogLevel.Critical: return "crit";
            default: return "none";
        }
    }

    /// <summary>
    /// A header line, the message indented by five spaces, then the exception text. When that text
    /// is longer than maximumDetailSize it is cut there and followed by the link, and detail gets
    /// the whole text.
    /// </summary>
    public string GetMessageText(int? maximumDetailSize, string link, ref string? detail)
    {
        const string indent = "     ";
        var builder = new StringBuilder();
        builder.AppendLine($"{GetLogLevelString()} {Timestamp:HH:mm:ss.fffff} {Category} {EventId} {EventName} {Source}".TrimEnd());
        builder.Append(indent).AppendLine(Message?.ReplaceLineEndings(Environment.NewLine + indent));
        if (Exception is not null)
        {
            var text = Exception.ToText(indent, null);
            if (maximumDetailSize is int size && text.Length > size)
            {
                detail = text;
                text = text.Substring(0, Math.Max(size, 0)) + Environment.NewLine + indent + link + Environment.NewLine;
            }
            builder.Append(text);
        }
        return builder.ToString();
    }
}
