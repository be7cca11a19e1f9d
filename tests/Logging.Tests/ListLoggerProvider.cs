/*
 * Collects every entry from the loggers it creates into one shared list, together with the
 * formatted message, so tests can assert on what reached the logging pipeline.
 */
using Microsoft.Extensions.Logging;

namespace Logging.Tests;

/// <summary>
/// Test sink: records every entry that reaches a logger made by this provider.
/// </summary>
internal sealed class ListLoggerProvider : ILoggerProvider
{
    public record Entry(string Category, LogLevel Level, EventId EventId, Exception Exception, string Message);

    public readonly List<Entry> Entries = new();

    public ILogger CreateLogger(string categoryName) => new ListLogger(this, categoryName);

    public void Dispose() { }

    /// <summary>
    /// The factory's minimum level is Trace, so no level is filtered out before it reaches the
    /// list.
    /// </summary>
    public ILoggerFactory CreateFactory() => LoggerFactory.Create(b => b.AddProvider(this).SetMinimumLevel(LogLevel.Trace));

    private sealed class ListLogger(ListLoggerProvider provider, string category) : ILogger
    {
        public IDisposable BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => true;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter)
        {
            // Entries is locked because the loggers of one provider can be called from several
            // threads at once.
            lock (provider.Entries)
                provider.Entries.Add(new Entry(category, logLevel, eventId, exception, formatter(state, exception)));
        }
    }
}
