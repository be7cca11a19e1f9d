using System;
using Microsoft.Extensions.Logging;

namespace Platform.Logging;

/// <summary>
/// Logger handed out by a batch logger provider: each entry becomes a PlatformBatchLoggerMessage
/// and is queued on the provider, which writes the queue in batches.
/// </summary>
public class PlatformBatchLogger<T> : ILogger where T : PlatformBatchLoggerOptions, new()
{
    private readonly PlatformBatchLoggerProvider<T> Provider;
    private readonly string Category;

    public PlatformBatchLogger(PlatformBatchLoggerProvider<T> provider, string categoryName)
    {
        Provider = provider;
        Category = categoryName;
    }

    public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

    /// <summary>
    /// Levels are filtered by the logging configuration under the provider's alias; here only a
    /// switched-off provider and LogLevel.None are refused.
    /// </summary>
    public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None && Provider.IsEnabled;

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
    {
        if (!IsEnabled(logLevel))
        {
            return;
        }
        Provider.AddMessage(new PlatformBatchLoggerMessage
        {
            Timestamp = DateTimeOffset.Now,
            Category = Category,
            LogLevel = logLevel,
            EventId = eventId.Id,
            EventName = eventId.Name,
            ThreadId = Environment.CurrentManagedThreadId,
            Message = formatter(state, exception),
            Exception = exception is null ? null : new PlatformBatchLoggerExceptionDetails(exception)
        });
    }
}
