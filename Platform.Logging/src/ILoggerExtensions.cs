/*
 * Wraps ILogger with level-named shortcuts that all end in one of two Log methods, each of which
 * stamps the EventId with the caller's line number and member name. Before writing, Log prepends
 * any prefix registered for that logger instance through SetMessagePrefix and merges the ambient
 * LoggerContext entries with an optional ILoggerContext. When any entries result, it carries them
 * in a LoggerDetails exception, handing that exception any exception the caller passed. Overloads
 * taking an object first serialize it through CreateDetails and pass the result on as the
 * exception. Overloads taking ref string state keep a fingerprint of the last entry in the
 * caller's variable and skip an entry identical to it.
 */
using Microsoft.Extensions.Logging;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Platform.Logging;

/// <summary>
/// State in the two static fields is shared by every caller and thread in the process; the prefix
/// table is keyed by logger instance, not by category.
/// </summary>
public static class ILoggerExtensions
{
    /// <summary>
    /// Keys are compared by reference, so a prefix set on one ILogger instance is not seen by
    /// another instance, even one of the same category; the table holds its keys weakly, so an
    /// entry does not keep a discarded logger alive. The Func itself is stored and is invoked on
    /// every Log call.
    /// </summary>
    private static ConditionalWeakTable<ILogger, Func<string>> MessagePrefixes = new ConditionalWeakTable<ILogger, Func<string>>();

    /// <summary>
    /// AddOrUpdate replaces an earlier prefix for the same logger instead of throwing. A null
    /// logger makes AddOrUpdate throw, unlike the Log methods, which ignore it. The function must
    /// not be null, since Log calls it without a check.
    /// </summary>
    public static void SetMessagePrefix(this ILogger logger, Func<string> messagePrefix)
    {
        MessagePrefixes.AddOrUpdate(logger, messagePrefix);
    }

    /// <summary>
    /// Used only by CreateDetails: indented output, properties whose value is null left out, and a
    /// reference cycle written as null rather than failing the serialization.
    /// </summary>
    private static JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true, 
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull, 
        ReferenceHandler = ReferenceHandler.IgnoreCycles
    };

    /// <summary>
    /// Forwards with a null context, so the ambient LoggerContext is the only source of details.
    /// lineNumber and memberName are passed on explicitly; leaving them out would make the compiler
    /// fill in this line and this method's name instead of the original call site.
    /// </summary>
    public static void Log(this ILogger logger, ref string state, LogLevel level, string message, Exception ex = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, null, level, message, ex, lineNumber, memberName);
    /// <summary>
    /// Builds a fingerprint of the entry and compares it with state, returning without logging when
    /// they match and otherwise storing the new fingerprint. The fingerprint holds the prefixed
    /// message plus Message and StackTrace of each exception in the InnerException chain. Level,
    /// line number and member name are not part of it, so the same text at another level is also
    /// suppressed. Suppression only works when the caller passes the same variable, such as a
    /// field, on every call.
    /// </summary>
    public static void Log(this ILogger logger, ref string state, ILoggerContext context, LogLevel level, string message, Exception ex = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
    {
        // With a null logger nothing runs at all, so state keeps its previous value.
        if (logger == null)
            return;

        // The prefix is added before the fingerprint is built, so a prefix function whose result
        // changes between calls makes otherwise identical entries count as different.
        if (MessagePrefixes.TryGetValue(logger, out var messagePrefix))
            message = messagePrefix() + message;

        // Ambient entries are taken first; a null result means there are none, and loggerDetails
        // then stays null unless the context adds something.
        var lc = LoggerContext.Get();
        // ToDictionary builds a new dictionary, so the overrides written below never alter what
        // LoggerContext.Get returned.
        var loggerDetails = lc == null ? null : lc.ToDictionary(c => c.Key, c => c.Value);
        if (context != null)
        {
            // Entries with a null Value are dropped here, so a null context value neither adds a
            // key nor removes an ambient entry with that key.
            var details = context.Where(c => c.Value != null).ToList();
            if (details.Count > 0)
            {
                // The dictionary is created only when the context actually supplies values, so an
                // empty result still leads to no LoggerDetails below.
                if (loggerDetails == null)
                    loggerDetails = new Dictionary<string, string>();

                // Indexer assignment lets a context entry replace an ambient entry with the same
                // key instead of throwing on the duplicate; a ToString result of null is stored as
                // an empty string. Example: ambient {user: a} and context {user: b, id: 7} give
                // {user: b, id: "7"}.
                foreach (var item in details)
                    loggerDetails[item.Key] = item.Value.ToString() ?? "";
            }
        }
        // A merged set that is empty, from an empty ambient context and no usable context values,
        // leaves ex exactly as the caller passed it.
        if (loggerDetails != null && loggerDetails.Count > 0)
        {
            // The entries reach the logger through the exception argument of logger.Log; when the
            // caller passed an exception, it is handed to the LoggerDetails constructor together
            // with the entries.
            if (ex == null)
                ex = new LoggerDetails(loggerDetails);
            else
                ex = new LoggerDetails(loggerDetails, ex);
        }

        // Example: "Disk low" with no exception and no details gives the fingerprint "Disk low".
        // With a never-thrown exception whose Message is "Timeout", StackTrace is null and appends
        // nothing, giving "Disk lowTimeout".
        var stateBuilder = new StringBuilder(message);
        // The walk starts from ex after wrapping, so a LoggerDetails added above is part of the
        // chain, and whatever it reports as Message and StackTrace counts toward the fingerprint.
        var inner = ex;
        while (inner != null)
        {
            stateBuilder.Append(inner.Message);
            stateBuilder.Append(inner.StackTrace);
            inner = inner.InnerException;
        }
        // Example: with state null, a first call for "Disk low" logs and sets state, and a second
        // identical call returns here. A call for "Disk ok" logs and replaces state, after which
        // "Disk low" would be logged again.
        if (stateBuilder.ToString() == state)
            return;

        // state is updated before the write and with no level check, so it changes even when the
        // logger filters the entry out.
        state = stateBuilder.ToString();

        // The EventId uses the caller's line number as Id and the member name as Name. The message
        // is passed as the format string with no arguments.
        if (ex != null)
            logger.Log(level, new EventId(lineNumber, memberName), ex, message);
        else
            logger.Log(level, new EventId(lineNumber, memberName), message);
    }

    /// <summary>
    /// The same forwarding as the ref form above, without state, so every call writes an entry.
    /// </summary>
    public static void Log(this ILogger logger, LogLevel level, string message, Exception ex = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, null, level, message, ex, lineNumber, memberName);
    /// <summary>
    /// Runs the same prefix, merge and wrapping steps as the ref form but builds no fingerprint, so
    /// repeated identical entries are each written.
    /// </summary>
    public static void Log(this ILogger logger, ILoggerContext context, LogLevel level, string message, Exception ex = null, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "")
    {
        if (logger == null)    
            return;

        if (MessagePrefixes.TryGetValue(logger, out var messagePrefix))
            message = messagePrefix() + message;

        var lc = LoggerContext.Get();
        var loggerDetails = lc == null ? null : lc.ToDictionary(c => c.Key, c => c.Value);
        if (context != null)
        {
            // If the context holds only null values and there are no ambient entries, the call
            // logs ex unchanged, or no exception at all.
            var details = context.Where(c => c.Value != null).ToList();
            if (details.Count > 0)
            {
                if (loggerDetails == null)
                    loggerDetails = new Dictionary<string, string>();

                foreach (var item in details)
                    loggerDetails[item.Key] = item.Value.ToString() ?? "";
            }
        }
        if (loggerDetails != null && loggerDetails.Count > 0)
        {
            if (ex == null)
                ex = new LoggerDetails(loggerDetails);
            else
                ex = new LoggerDetails(loggerDetails, ex);
        }

        // No IsEnabled check comes before this point, so the context merge and any LoggerDetails
        // construction run even for levels the logger discards.
        if (ex != null)
            logger.Log(level, new EventId(lineNumber, memberName), ex, message);
        else
            logger.Log(level, new EventId(lineNumber, memberName), message);
    }

    /// <summary>
    /// Converts a details object into a LoggerDetails exception for the overloads taking object
    /// details. Null yields null, and those overloads then log with no exception. A string is kept
    /// as it is, not JSON-quoted; anything else is serialized with JsonOptions. Example: new { Id =
    /// 5, Note = (string)null } becomes an indented object holding only Id.
    /// </summary>
    private static LoggerDetails CreateDetails(object details) 
    {
        if (details == null)
            return null;

        if (details is not string)
            details = JsonSerializer.Serialize(details, JsonOptions);
        return new LoggerDetails(details.ToString());
    }

    /// <summary>
    /// Logs an empty message, so the entry carries only the caller's line and member in its
    /// EventId, plus any ambient details.
    /// </summary>
    public static void Trace(this ILogger logger, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Trace, string.Empty, null, lineNumber, memberName);
    public static void Trace(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Trace, message, null, lineNumber, memberName);
    public static void Trace(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Trace, message, ex, lineNumber, memberName);
    public static void Trace(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Trace, message, null, lineNumber, memberName);
    public static void Trace(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Trace, message, ex, lineNumber, memberName);
    /// <summary>
    /// The LoggerDetails from CreateDetails binds to the overload taking ex and message.
    /// CreateDetails runs as an argument before Log's null-logger check, so serialization happens
    /// even when nothing is written. An int passed as details binds to lineNumber of the
    /// message-only overload instead, because an int-to-int conversion beats int-to-object in
    /// overload resolution.
    /// </summary>
    public static void Trace(this ILogger logger, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Trace(logger, CreateDetails(details), message, lineNumber, memberName);
    /// <summary>
    /// When the merged context yields entries, Log wraps the details exception again, so it ends up
    /// inside an outer LoggerDetails holding those entries.
    /// </summary>
    public static void Trace(this ILogger logger, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Trace(logger, context, CreateDetails(details), message, lineNumber, memberName);

    /// <summary>
    /// The ref-state shortcuts mirror the plain ones but have no message-less form; each passes the
    /// same state variable through to the ref Log, which may overwrite it.
    /// </summary>
    public static void Trace(this ILogger logger, ref string state, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Trace, message, null, lineNumber, memberName);
    public static void Trace(this ILogger logger, ref string state, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Trace, message, ex, lineNumber, memberName);
    public static void Trace(this ILogger logger, ref string state, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Trace, message, null, lineNumber, memberName);
    public static void Trace(this ILogger logger, ref string state, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Trace, message, ex, lineNumber, memberName);
    /// <summary>
    /// A LoggerDetails is built fresh on each call and joins the chain walked for the fingerprint,
    /// so the details affect suppression only through what that exception reports as Message and
    /// StackTrace.
    /// </summary>
    public static void Trace(this ILogger logger, ref string state, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Trace(logger, ref state, CreateDetails(details), message, lineNumber, memberName);
    public static void Trace(this ILogger logger, ref string state, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Trace(logger, ref state, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Debug(this ILogger logger, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Debug, string.Empty, null, lineNumber, memberName);
    public static void Debug(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Debug, message, null, lineNumber, memberName);
    public static void Debug(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Debug, message, ex, lineNumber, memberName);
    /// <summary>
    /// Even with no ex, the entry gets a LoggerDetails exception whenever the context or ambient
    /// scope supplies non-null values.
    /// </summary>
    public static void Debug(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Debug, message, null, lineNumber, memberName);
    public static void Debug(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Debug, message, ex, lineNumber, memberName);
    /// <summary>
    /// As with Trace, a null details object makes this the same as Debug with only a message.
    /// </summary>
    public static void Debug(this ILogger logger, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Debug(logger, CreateDetails(details), message, lineNumber, memberName);
    public static void Debug(this ILogger logger, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Debug(logger, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Debug(this ILogger logger, ref string state, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Debug, message, null, lineNumber, memberName);
    public static void Debug(this ILogger logger, ref string state, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Debug, message, ex, lineNumber, memberName);
    public static void Debug(this ILogger logger, ref string state, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Debug, message, null, lineNumber, memberName);
    public static void Debug(this ILogger logger, ref string state, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Debug, message, ex, lineNumber, memberName);
    public static void Debug(this ILogger logger, ref string state, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Debug(logger, ref state, CreateDetails(details), message, lineNumber, memberName);
    public static void Debug(this ILogger logger, ref string state, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Debug(logger, ref state, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Information(this ILogger logger, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Information, string.Empty, null, lineNumber, memberName);
    public static void Information(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Information, message, null, lineNumber, memberName);
    public static void Information(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Information, message, ex, lineNumber, memberName);
    public static void Information(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Information, message, null, lineNumber, memberName);
    public static void Information(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Information, message, ex, lineNumber, memberName);
    /// <summary>
    /// A null details object makes CreateDetails return null, which turns this into Information
    /// with only a message.
    /// </summary>
    public static void Information(this ILogger logger, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Information(logger, CreateDetails(details), message, lineNumber, memberName);
    public static void Information(this ILogger logger, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Information(logger, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Information(this ILogger logger, ref string state, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Information, message, null, lineNumber, memberName);
    public static void Information(this ILogger logger, ref string state, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Information, message, ex, lineNumber, memberName);
    public static void Information(this ILogger logger, ref string state, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Information, message, null, lineNumber, memberName);
    public static void Information(this ILogger logger, ref string state, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Information, message, ex, lineNumber, memberName);
    public static void Information(this ILogger logger, ref string state, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Information(logger, ref state, CreateDetails(details), message, lineNumber, memberName);
    public static void Information(this ILogger logger, ref string state, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Information(logger, ref state, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Warning(this ILogger logger, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Warning, string.Empty, null, lineNumber, memberName);
    public static void Warning(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Warning, message, null, lineNumber, memberName);
    public static void Warning(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Warning, message, ex, lineNumber, memberName);
    /// <summary>
    /// Warning, Error and Critical, unlike the three lower levels, each have an overload taking
    /// only an exception, which is logged with an empty message.
    /// </summary>
    public static void Warning(this ILogger logger, Exception ex, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Warning, string.Empty, ex, lineNumber, memberName);
    public static void Warning(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Warning, message, null, lineNumber, memberName);
    public static void Warning(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Warning, message, ex, lineNumber, memberName);
    /// <summary>
    /// The details object is serialized even when the logger is null or Warning is filtered out,
    /// because CreateDetails runs as an argument.
    /// </summary>
    public static void Warning(this ILogger logger, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Warning(logger, CreateDetails(details), message, lineNumber, memberName);
    public static void Warning(this ILogger logger, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Warning(logger, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Warning(this ILogger logger, ref string state, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Warning, message, null, lineNumber, memberName);
    public static void Warning(this ILogger logger, ref string state, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Warning, message, ex, lineNumber, memberName);
    public static void Warning(this ILogger logger, ref string state, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Warning, message, null, lineNumber, memberName);
    public static void Warning(this ILogger logger, ref string state, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Warning, message, ex, lineNumber, memberName);
        public static void Warning(this ILogger logger, ref string state, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Warning(logger, ref state, CreateDetails(details), message, lineNumber, memberName);
    /// <summary>
    /// Nesting order: the LoggerDetails built from details becomes the caller's exception for the
    /// ref Log, which may wrap it in another LoggerDetails holding the merged context entries
    /// before building the fingerprint.
    /// </summary>
    public static void Warning(this ILogger logger, ref string state, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Warning(logger, ref state, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Error(this ILogger logger, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Error, string.Empty, null, lineNumber, memberName);
    public static void Error(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Error, message, null, lineNumber, memberName);
    /// <summary>
    /// The empty message means that, in the ref-free path, only the exception chain and the EventId
    /// describe the entry.
    /// </summary>
    public static void Error(this ILogger logger, Exception ex, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Error, string.Empty, ex, lineNumber, memberName);
    public static void Error(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Error, message, ex, lineNumber, memberName);
    public static void Error(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Error, message, null, lineNumber, memberName);
    public static void Error(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Error, message, ex, lineNumber, memberName);
    /// <summary>
    /// The same details routing as the lower levels, through the Error overload taking an exception
    /// and a message.
    /// </summary>
    public static void Error(this ILogger logger, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Error(logger, CreateDetails(details), message, lineNumber, memberName);
    public static void Error(this ILogger logger, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Error(logger, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Error(this ILogger logger, ref string state, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Error, message, null, lineNumber, memberName);
    public static void Error(this ILogger logger, ref string state, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Error, message, ex, lineNumber, memberName);
    public static void Error(this ILogger logger, ref string state, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Error, message, null, lineNumber, memberName);
    public static void Error(this ILogger logger, ref string state, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Error, message, ex, lineNumber, memberName);
    /// <summary>
    /// Serialization runs on every call, including calls whose entry the fingerprint in state then
    /// suppresses.
    /// </summary>
    public static void Error(this ILogger logger, ref string state, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Error(logger, ref state, CreateDetails(details), message, lineNumber, memberName);
    public static void Error(this ILogger logger, ref string state, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Error(logger, ref state, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Critical(this ILogger logger, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Critical, string.Empty, null, lineNumber, memberName);
    public static void Critical(this ILogger logger, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Critical, message, null, lineNumber, memberName);
    /// <summary>
    /// With no ambient or context entries, the exception reaches logger.Log unwrapped.
    /// </summary>
    public static void Critical(this ILogger logger, Exception ex, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Critical, string.Empty, ex, lineNumber, memberName);
    public static void Critical(this ILogger logger, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, LogLevel.Critical, message, ex, lineNumber, memberName);
    public static void Critical(this ILogger logger, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Critical, message, null, lineNumber, memberName);
    public static void Critical(this ILogger logger, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, context, LogLevel.Critical, message, ex, lineNumber, memberName);
    /// <summary>
    /// A string passed as details is kept as it is rather than serialized, so preformatted text
    /// appears without JSON quoting.
    /// </summary>
    public static void Critical(this ILogger logger, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Critical(logger, CreateDetails(details), message, lineNumber, memberName);
    public static void Critical(this ILogger logger, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Critical(logger, context, CreateDetails(details), message, lineNumber, memberName);

    public static void Critical(this ILogger logger, ref string state, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Critical, message, null, lineNumber, memberName);
    public static void Critical(this ILogger logger, ref string state, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, LogLevel.Critical, message, ex, lineNumber, memberName);
    public static void Critical(this ILogger logger, ref string state, ILoggerContext context, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Critical, message, null, lineNumber, memberName);
    public static void Critical(this ILogger logger, ref string state, ILoggerContext context, Exception ex, string message, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Log(logger, ref state, context, LogLevel.Critical, message, ex, lineNumber, memberName);
    public static void Critical(this ILogger logger, ref string state, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Critical(logger, ref state, CreateDetails(details), message, lineNumber, memberName);
    /// <summary>
    /// The last ref shortcut; like the others, it leaves state unchanged when the logger is null
    /// and overwrites it whenever the fingerprint differs.
    /// </summary>
    public static void Critical(this ILogger logger, ref string state, ILoggerContext context, string message, object details, [CallerLineNumber] int lineNumber = 0, [CallerMemberName] string memberName = "") => Critical(logger, ref state, context, CreateDetails(details), message, lineNumber, memberName);
}
