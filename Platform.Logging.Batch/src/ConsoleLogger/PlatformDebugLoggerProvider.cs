/*
 * Renders each batched message as text and emits it through Trace.Write, registered under the
 * Debug alias and configured from the Debug section, with a flush service passed to the base. Per
 * message, WriteHeader and WriteException fill one StringBuilder, so each message goes out in a
 * single write.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Platform.Logging.Extensions;

namespace Platform.Logging.ConsoleLogger;

[ProviderAlias("Debug")]
public class PlatformDebugLoggerProvider : PlatformBatchLoggerProvider<PlatformDebugLoggerOptions>
{
    public PlatformDebugLoggerProvider(IConfiguration configuration, PlatformBatchLoggerFlushService flushService) : base(configuration, flushService)
    {
    }

    protected override string SectionName => "Debug";

    protected override PlatformBatchLogger<PlatformDebugLoggerOptions> CreateLoggerImplementation(string categoryName)
    {
        return new PlatformDebugLogger(this, categoryName);
    }

    /// <summary>
    /// Work is synchronous; one Trace.Write per message, then a completed task.
    /// </summary>
    protected override Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages)
    {
        var showCategoryInformation = ProviderOptions.ShowCategoryInformation ?? true;

        foreach (var batchMessage in messages)
        {
            // -1 when the message is null or has no CR or LF, keeping the whole message; otherwise
            // the header shows only the first line.
            var index = batchMessage.Message?.IndexOfAny(new[] { '\r', '\n' }) ?? -1;
            var logLevelString = GetLogLevelString(batchMessage.LogLevel);

            void WriteHeader(StringBuilder builder)
            {
                builder.AppendFormat("{0}: {1:HH:mm:ss.fffff} {2}", logLevelString, batchMessage.Timestamp, (index == -1 ? batchMessage.Message : batchMessage.Message!.Substring(0, index)));
                builder.AppendLine();

                if (showCategoryInformation)
                {
                    // The 00000 pattern pads a numeric id, e.g. 42 prints as 00042, followed by
                    // the event name and category.
                    builder.AppendFormat("      {0:00000} [{1}] {2}", batchMessage.EventId.Id, batchMessage.EventId.Name, batchMessage.Category);
                    builder.AppendLine();
                }
            }

            void WriteException(StringBuilder builder, Exception? exception)
            {
                // Detail entries are matched by runtime type and walked through InnerException;
                // each CRLF in their StackTrace text gains a six-space indent to stay aligned.
                while (exception is not null)
                {
                    if (exception is LoggerDetails && exception.Message is "Details:" or "Context:")
                    {
                        builder.Append("      ");
                        builder.AppendLine(exception.StackTrace!.Replace("\r\n", "\r\n      "));
                    }
                    else
                    {
                        break;
                    }

                    exception = exception.InnerException;
                }

                if (exception is not null)
                {
                    builder.Append("      ");
                    // The first non-detail entry is printed with ToString, every continuation line
                    // indented six spaces.
                    builder.AppendLine(exception.ToString().Replace("\r\n", "\r\n      "));
                }
            }

            var sb = new StringBuilder();

            WriteHeader(sb);
            WriteException(sb, batchMessage.Exception);

            Trace.Write(sb.ToString());
        }

        return Task.CompletedTask;
    }
}
