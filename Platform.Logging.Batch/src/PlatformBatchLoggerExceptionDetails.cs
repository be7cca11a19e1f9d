using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Platform.Logging;

/// <summary>
/// Serialisable copy of an exception chain: type name, message, stack trace lines and inner
/// exceptions. LoggerDetails links keep their "Details:" or "Context:" message and carry their
/// text as stack trace lines.
/// </summary>
public class PlatformBatchLoggerExceptionDetails
{
    public string? Type { get; set; }

    public string? Message { get; set; }

    public string[]? StackTrace { get; set; }

    public PlatformBatchLoggerExceptionDetails[]? InnerExceptions { get; set; }

    public PlatformBatchLoggerExceptionDetails()
    {
    }

    public PlatformBatchLoggerExceptionDetails(Exception exception)
    {
        Type = exception.GetType().Name;
        Message = exception.Message;
        StackTrace = exception.StackTrace?.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<Exception> inner = exception is AggregateException aggregate
            ? aggregate.InnerExceptions
            : exception.InnerException is null ? Array.Empty<Exception>() : new[] { exception.InnerException };
        InnerExceptions = inner.Select(e => new PlatformBatchLoggerExceptionDetails(e)).ToArray();
    }

    /// <summary>
    /// One line per header and stack trace line, each starting with the indent; a LoggerDetails
    /// link gives only its text lines. Text longer than maximumSize is cut there and ends in "...".
    /// </summary>
    public string ToText(string indent, int? maximumSize)
    {
        var builder = new StringBuilder();
        AppendText(builder, indent);
        if (maximumSize is int size && builder.Length > size)
        {
            builder.Length = Math.Max(size, 0);
            builder.AppendLine("...");
        }
        return builder.ToString();
    }

    private void AppendText(StringBuilder builder, string indent)
    {
        if (!(Type == nameof(LoggerDetails) && Message is "Details:" or "Context:"))
        {
            builder.Append(indent).Append(Type).Append(": ").AppendLine(Message);
        }
        foreach (var line in StackTrace ?? Array.Empty<string>())
        {
            builder.Append(indent).AppendLine(line);
        }
        foreach (var inner in InnerExceptions ?? Array.Empty<PlatformBatchLoggerExceptionDetails>())
        {
            inner.AppendText(builder, indent);
        }
    }
}
