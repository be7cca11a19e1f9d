/*
 * Logs entry to and exit from a code section, and while the section is open it puts a scope entry
 * into the ambient LoggerContext. Each constructor logs "Enter Section", then sets the ambient key
 * "Section {Name} {Id}" through an instance from LoggerContext.Create. Dispose restores the
 * ambient context first and then logs "Leave Section", so the section ends when the object is
 * disposed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace Platform.Logging;

public class LoggerSection : IDisposable
{
    private Guid Id;

    private string Name;

    private ILogger Logger;

    private LogLevel Level;

    private string ClassName;

    private string CallerName;

    private int LineNumber;

    private LoggerContext Context;

    public LoggerSection(ILogger logger, LogLevel level, string name, [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
    {
        // A fresh Guid makes the key unique, so nested or repeated sections with the same name
        // don't overwrite each other's ambient entry.
        Id = Guid.NewGuid();
        Logger = logger;
        Level = level;
        Name = name;
        CallerName = callerName;
        LineNumber = lineNumber;
        // Takes the first generic argument of the logger's runtime type, so a logger of type
        // X<OrderService> gives "OrderService" and the scope reads "Scope OrderServiceSubmit:42"
        // with no separator. Any other logger, or none, gives an empty string.
        ClassName = Logger?.GetType().IsConstructedGenericType == true ? Logger.GetType().GetGenericArguments()[0].Name : "";

        Logger?.Log(new LoggerContext($"Section {Name} {Id}", "Enter"), Level, "Enter Section", null, LineNumber, CallerName);

        Context = LoggerContext.Create();
        Context.Set($"Section {Name} {Id}", $"Scope {ClassName}{CallerName}:{LineNumber}");
    }

    public LoggerSection(ILogger logger, LogLevel level, string name, ILoggerContext context, [CallerMemberName] string callerName = "", [CallerLineNumber] int lineNumber = 0)
    {
        Id = Guid.NewGuid();
        Logger = logger;
        Level = level;
        Name = name;
        CallerName = callerName;
        LineNumber = lineNumber;
        ClassName = Logger?.GetType().IsConstructedGenericType == true ? Logger.GetType().GetGenericArguments()[0].Name : "";

        // Copies the caller's context so that adding the Enter entry leaves the passed object
        // unchanged; a null context yields an empty copy.
        context = new LoggerContext(context);
        ((IDictionary<string, object>)context)[$"Section {Name} {Id}"] = "Enter";

        Logger?.Log(context, level, "Enter Section", null, LineNumber, CallerName);

        Context = LoggerContext.Create();
        Context.Set($"Section {Name} {Id}", $"Scope {ClassName}{CallerName}:{LineNumber}");
    }

    public void Dispose()
    {
        Context?.Dispose();
        Logger?.Log(new LoggerContext($"Section {Name} {Id}", "Leave"), Level, "Leave Section", null, LineNumber, CallerName);
    }
}
