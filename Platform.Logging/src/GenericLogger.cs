using Microsoft.Extensions.Logging;
using System;

namespace Platform.Logging;

/// <summary>
/// Like Logger&lt;T&gt;, but the category keeps the generic arguments, e.g.
/// "Platform.Signals.AsyncSignal&lt;System.String&gt;", so each closed type logs apart.
/// </summary>
public class GenericLogger<TCategory> : ILogger<TCategory>
{
    private readonly ILogger Logger;

    public GenericLogger(ILoggerFactory loggerFactory)
    {
        Logger = loggerFactory.CreateLogger(typeof(TCategory), false, true);
    }

    public IDisposable BeginScope<TState>(TState state) where TState : notnull => Logger.BeginScope(state);

    public bool IsEnabled(LogLevel logLevel) => Logger.IsEnabled(logLevel);

    public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception exception, Func<TState, Exception, string> formatter) => Logger.Log(logLevel, eventId, state, exception, formatter);
}
