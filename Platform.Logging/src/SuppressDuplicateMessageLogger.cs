/*
 * Wraps an ILogger and drops repeated messages. It logs the first message after construction or a
 * reset, plus any later message that differs from the last logged one in a property the
 * suppression mode selects. Each instance sits in a static registry until disposed, so
 * GetSuppressedMessages can report the ones that have counted messages. Resume and Allways reset
 * the count and return the inner logger. MustLog, Resume and Allways change per-instance state
 * under SyncRoot.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace Platform.Logging;

public class SuppressDuplicateMessageLogger: ILogger, IDisposable
{
    /// <summary>
    /// Holds every instance not yet disposed; an instance that is never disposed stays referenced
    /// here.
    /// </summary>
    private static List<SuppressDuplicateMessageLogger> SupressedMessages = new List<SuppressDuplicateMessageLogger>();

    private readonly ILogger Logger;

    private readonly LoggingSuppressionMode SuppressionMode;

    /// <summary>
    /// Counts Log calls that reached the enabled inner logger since construction or the last reset,
    /// logged calls included.
    /// </summary>
    public int SuppressedCount;

    public LogLevel SuppressedLogLevel;

    public EventId SuppressedEventId;

    public Exception SuppressedException;

    public string SuppressedMessage;

    public string SuppressedText;

    public string SuppressedCategory;

    public DateTime SuppressedTimestamp;

    public int SuppressedThreadId;

    private readonly object SyncRoot = new object();

    public SuppressDuplicateMessageLogger(ILogger logger, LoggingSuppressionMode suppressionMode = LoggingSuppressionMode.Manual)
    {
        Logger = logger;
        SuppressionMode = suppressionMode;

        lock (SupressedMessages)
        {
            SupressedMessages.Add(this);
        }

        // Reads a non-public Category property from the wrapped logger's runtime type when one
        // exists; otherwise SuppressedCategory stays null.
        var categoryProperty = logger.GetType().GetProperty("Category", BindingFlags.NonPublic | BindingFlags.Instance);
        if (categoryProperty != null)
        {
            SuppressedCategory = categoryProperty.GetValue(logger) as string;
        }
    }

    public static SuppressDuplicateMessageLogger[] GetSuppressedMessages()
    {
        lock (SupressedMessages)
        {
            return SupressedMessages.Where(m => m.SuppressedCount > 0).ToArray();
        }
    }

    IDisposable ILogger.BeginScope<TState>(TState state)
    {
        return Logger.BeginScope(state);
    }

    bool ILogger.IsEnabled(LogLevel logLevel)
    {
        return Logger.IsEnabled(logLevel);
    }

    private bool MustLog<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (Logger == null)
        {
            return false;
        }

        // Disabled levels return before counting, so they neither add to the count nor change the
        // recorded message.
        if (!Logger.IsEnabled(logLevel))
        {
            return false;
        }

        lock (SyncRoot)
        {
            // A count of zero means nothing was seen since the last reset, so this call logs
            // whatever the mode. In Manual mode no check below sets result, so only the first call
            // between resets logs.
            var result = SuppressedCount++ == 0;
            var messageAsString = formatter(state, null);
            // The formatter runs twice on every enabled call, once without and once with the
            // exception, whether or not the message is logged.
            var messageWithExceptionAsString = formatter(state, exception);

            if (SuppressionMode.HasFlag(LoggingSuppressionMode.EventId) && SuppressedEventId != eventId)
            {
                result = true;
            }

            if (SuppressionMode.HasFlag(LoggingSuppressionMode.ExceptionMessage))
            {
                if (SuppressedException?.Message != exception?.Message)
                {
                    result = true;
                }
            }

            if (SuppressionMode.HasFlag(LoggingSuppressionMode.ExceptionStack))
            {
                if (SuppressedException?.StackTrace != exception?.StackTrace)
                {
                    result = true;
                }
            }

            if (SuppressionMode.HasFlag(LoggingSuppressionMode.Message) && SuppressedMessage != messageAsString)
            {
                result = true;
            }

            if (SuppressionMode.HasFlag(LoggingSuppressionMode.FormattedText) && SuppressedText != messageWithExceptionAsString)
            {
                result = true;
            }

            if (SuppressionMode.HasFlag(LoggingSuppressionMode.LogLevel) && SuppressedLogLevel != logLevel)
            {
                result = true;
            }

            // Only a logged message becomes the new comparison baseline. For example, in Message
            // mode "A" logs, a second "A" is suppressed, then "B" logs, leaving the count at 3.
            if (result)
            {
                SuppressedLogLevel = logLevel;
                SuppressedEventId = eventId;
                SuppressedException = exception;
                SuppressedMessage = messageAsString;
                SuppressedText = messageWithExceptionAsString;
                SuppressedTimestamp = DateTime.Now;
                SuppressedThreadId = Thread.CurrentThread.ManagedThreadId;
            }
            
            return result;
        }
    }

    void ILogger.Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
    {
        if (MustLog(logLevel, eventId, state, exception, formatter))
        {
            Logger.Log(logLevel, eventId, state, exception, formatter);
        }
    }

    public ILogger Resume()
    {
        lock (SyncRoot)
        {
            // Returns null when nothing was counted since the last reset; otherwise it clears the
            // count and hands back the inner logger for direct use.
            if (SuppressedCount == 0)
            {
                return null;
            }
            SuppressedCount = 0;
        }
        return Logger;
    }

    public ILogger Allways()
    {
        lock (SyncRoot)
        {
            SuppressedCount = 0;
        }
        return Logger;
    }

    public void Dispose()
    {
        lock (SupressedMessages)
        {
            SupressedMessages.Remove(this);
        }
    }
}
