using Microsoft.Extensions.Logging;
using System;

namespace Platform.Logging;

/// <summary>
/// A logger for high-volume entries; its category is the type name prefixed with "Bulk.".
/// </summary>
public interface IBulkLogger : ILogger
{
}

public interface IBulkLogger<out TCategory> : IBulkLogger, ILogger<TCategory>
{
}

/// <summary>
/// Logs under the category "Bulk.{full name of TCategory}", so providers can filter bulk output
/// apart from the normal logger of the same type.
/// </summary>
public class BulkLogger<TCategory> : IBulkLogger<TCategory>
{
    private readonly ILogger Logger;

    public BulkLogger(ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger(typeof(TCategory), true);
    }

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => Logger.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => Logger.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Logger.Log(logLevel, eventId, state, exception, formatter);
}
