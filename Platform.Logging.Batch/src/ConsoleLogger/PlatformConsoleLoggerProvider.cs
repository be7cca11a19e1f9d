/*
 * Writes batches of log messages to the standard console with per-level colors, registered under
 * the Console alias and configured from the Console section. CreateLoggerImplementation builds a
 * console logger per category, and WriteMessagesAsync renders each message as a colored level tag,
 * a white line with time and first message line, an optional dark gray category line, then detail
 * blocks and the remaining exception chain.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Platform.Logging.ConsoleLogger;

[ProviderAlias("Console")]
public class PlatformConsoleLoggerProvider : PlatformBatchLoggerProvider<PlatformConsoleLoggerOptions>
{
    public PlatformConsoleLoggerProvider(IConfiguration configuration) : base(configuration)
    {
    }

    protected override string SectionName => "Console";

    protected override PlatformBatchLogger<PlatformConsoleLoggerOptions> CreateLoggerImplementation(string categoryName)
    {
        return new PlatformConsoleLogger(this, categoryName);
    }

    /// <summary>
    /// Output is synchronous, so a completed task is returned; colors are reset in finally after
    /// every message so a throwing write does not leave the console tinted for later output.
    /// </summary>
    protected override Task WriteMessagesAsync(IEnumerable<PlatformBatchLoggerMessage> messages, CancellationToken cancellationToken)
    {
        var showCategoryInformation = ProviderOptions.ShowCategoryInformation ?? true;
        // A provider-level size wins over the shared LoggingOptions value when set.
        var maximumDetailSize = ProviderOptions.MaximumDetailSize ?? LoggingOptions.MaximumDetailSize;

        foreach (var batchMessage in messages)
        {
            // Position of the first CR or LF, or -1 when there is none or the message is null;
            // only text before it reaches the header, so "Started\r\nDone" prints "Started".
            var index = batchMessage.Message?.IndexOfAny(new[] { '\r', '\n' }) ?? -1;
            var logLevelString = batchMessage.GetLogLevelString();
            var timestamp = $": {batchMessage.Timestamp:HH:mm:ss.fffff} {(index == -1 ? batchMessage.Message : batchMessage.Message!.Substring(0, index))}";
            var categoryInfo = $"      {batchMessage.EventId:00000} [{batchMessage.EventName}] {batchMessage.Category}";

            try
            {
                // Only the level tag takes the level colors; the header text after it is switched
                // to white on black.
                SetLogLevelConsoleColors(batchMessage.LogLevel);
                Console.Out.Write(logLevelString);

                Console.ForegroundColor = ConsoleColor.White;
                Console.BackgroundColor = ConsoleColor.Black;
                Console.Out.WriteLine(timestamp);

                Console.ForegroundColor = ConsoleColor.DarkGray;
                Console.BackgroundColor = ConsoleColor.Black;

                if (showCategoryInformation)
                    Console.Out.WriteLine(categoryInfo);

                var exception = batchMessage.Exception;
                
                // Leading LoggerDetails entries whose message is Details: or Context: print their
                // StackTrace lines joined by a newline and six-space indent; the walk follows the
                // first inner exception and stops at the first entry of any other kind.
                while (exception is not null)
                {
                    if (exception.Type == nameof(LoggerDetails) && exception.Message is "Details:" or "Context:")
                    {
                        Console.Out.Write("      ");
                        Console.Out.WriteLine(string.Join("\r\n      ", exception.StackTrace ?? Array.Empty<string>()));
                    }
                    else
                    {
                        break;
                    }

                    exception = exception.InnerExceptions?.FirstOrDefault();
                }

                // That first other entry, if any, goes to ToText with the six-space indent and the
                // detail size limit.
                if (exception is not null)
                {
                    Console.Out.Write(exception.ToText("      ", maximumDetailSize));
                }
            }
            finally
            {
                Console.ResetColor();
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Debug and Trace share gray on black; a level with no case, such as None, keeps whatever
    /// colors the console has at that moment.
    /// </summary>
    private static void SetLogLevelConsoleColors(LogLevel logLevel)
    {
        switch (logLevel)
        {
            case LogLevel.Critical:
                Console.ForegroundColor = ConsoleColor.White;
                Console.BackgroundColor = ConsoleColor.Red;
                break;

            case LogLevel.Error:
                Console.ForegroundColor = ConsoleColor.Black;
                Console.BackgroundColor = ConsoleColor.Red;
                break;

            case LogLevel.Warning:
                Console.ForegroundColor = ConsoleColor.Yellow;
                Console.BackgroundColor = ConsoleColor.Black;
                break;

            case LogLevel.Information:
                Console.ForegroundColor = ConsoleColor.DarkGreen;
                Console.BackgroundColor = ConsoleColor.Black;
                break;

            case LogLevel.Debug:
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.BackgroundColor = ConsoleColor.Black;
                break;

            case LogLevel.Trace:
                Console.ForegroundColor = ConsoleColor.Gray;
                Console.BackgroundColor = ConsoleColor.Black;
                break;
        }
    }

    private static readonly ConsoleColors GrayedConsoleColors = new(ConsoleColor.DarkGray, ConsoleColor.Black);

    private static object ConsoleLock = new object();
}
