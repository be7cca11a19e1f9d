/*
 * Tests the Platform.Logging extensions on ILogger. It covers level methods whose event id is the
 * caller's line and member, and ambient and per-call LoggerContext values. It also covers JSON or
 * text details delivered as a LoggerDetails exception, skipping repeats through a ref state,
 * per-logger message prefixes, and LoggerSection enter and leave entries. The last test checks how
 * LoggerContext scopes restore outer values and how they flow. Each test gets a fresh
 * ListLoggerProvider and a logger with the category Test.
 */
using Microsoft.Extensions.Logging;
using Platform.Logging;
using System.Runtime.CompilerServices;

namespace Logging.Tests;

public class LoggerExtensionsTests
{
    private readonly ListLoggerProvider Provider = new();
    private readonly ILogger Logger;

    public LoggerExtensionsTests() => Logger = Provider.CreateFactory().CreateLogger("Test");

    /// <summary>
    /// Returns the line it is called from. A call placed on the same line as the log calls
    /// therefore yields the event id number those calls should carry.
    /// </summary>
    private static int Line([CallerLineNumber] int line = 0) => line;

    private string[] Messages => Provider.Entries.Select(e => e.Message).ToArray();

    [Fact]
    public void LevelMethods_LogWithCallerLineAndMemberAsEventId()
    {
        // All six calls and Line() must stay on one line, because each entry's EventId number has
        // to equal that line and its name the test method.
        Logger.Trace("t"); Logger.Debug("d"); Logger.Information("i"); Logger.Warning("w"); Logger.Error("e"); Logger.Critical("c"); var line = Line();

        Assert.Equal(new[] { LogLevel.Trace, LogLevel.Debug, LogLevel.Information, LogLevel.Warning, LogLevel.Error, LogLevel.Critical }, Provider.Entries.Select(e => e.Level));
        Assert.Equal(new[] { "t", "d", "i", "w", "e", "c" }, Messages);
        Assert.All(Provider.Entries, e => Assert.Equal(new EventId(line, nameof(LevelMethods_LogWithCallerLineAndMemberAsEventId)), e.EventId));
        Assert.All(Provider.Entries, e => Assert.Null(e.Exception));
    }

    [Fact]
    public void AmbientAndPerCallContext_TravelAsLoggerDetails_AroundTheCallersException()
    {
        var boom = new InvalidOperationException("boom");
        using (var ambient = LoggerContext.Create())
        {
            ambient.Set("User", 42);
            // Context arrives as a LoggerDetails exception whose Message is Context: and whose
            // StackTrace lists ambient entries before per-call ones, one per CRLF line. The
            // Dropped pair with a null value does not appear.
            Logger.Warning(new LoggerContext("Order", "7", "Dropped", null), "with context");
            Logger.Error(new LoggerContext("Order", "8"), boom, "with exception");
        }
        Logger.Information("after");

        var first = Assert.IsType<LoggerDetails>(Provider.Entries[0].Exception);
        Assert.Equal("Context:", first.Message);
        Assert.Equal("* User = 42\r\n* Order = 7", first.StackTrace);
        var second = Assert.IsType<LoggerDetails>(Provider.Entries[1].Exception);
        Assert.Equal("* User = 42\r\n* Order = 8", second.StackTrace);
        // An exception passed by the caller becomes the InnerException of the LoggerDetails rather
        // than being replaced.
        Assert.Same(boom, second.InnerException);
        // Once the ambient scope is disposed, a plain call carries no details at all.
        Assert.Null(Provider.Entries[2].Exception);
    }

    [Fact]
    public void ObjectDetails_AreJson_AndStringDetailsStayAsGiven()
    {
        // An object detail is written as JSON with null properties left out, under the message
        // Details:. A string detail is written as given.
        Logger.Information("object", new { Id = 5, Name = (string)null });
        Logger.Debug("text", "plain text");

        var json = Assert.IsType<LoggerDetails>(Provider.Entries[0].Exception);
        Assert.Equal("Details:", json.Message);
        Assert.Contains("\"Id\": 5", json.StackTrace);
        Assert.DoesNotContain("Name", json.StackTrace);
        Assert.Equal("plain text", Provider.Entries[1].Exception.StackTrace);
    }

    [Fact]
    public void RefState_SkipsAnEntryEqualToTheLastOneWritten()
    {
        // state remembers the last entry written, and a call equal to it is skipped. Trace: down
        // is written and then skipped; down with TimeoutException t1 differs and is written, then
        // skipped; up is written; down is written again. The four messages that remain are down,
        // down, up, down.
        string state = null;
        Logger.Warning(ref state, "down");
        Logger.Warning(ref state, "down");
        Logger.Warning(ref state, new TimeoutException("t1"), "down");
        Logger.Warning(ref state, new TimeoutException("t1"), "down");
        Logger.Warning(ref state, "up");
        Logger.Warning(ref state, "down");

        Assert.Equal(new[] { "down", "down", "up", "down" }, Messages);
    }

    [Fact]
    public void MessagePrefix_IsAddedForThatLoggerOnly()
    {
        var other = Provider.CreateFactory().CreateLogger("Other");
        var count = 0;
        // The prefix function runs once for each entry this logger writes, so count goes to 1 and
        // then to 2. The Other logger's entry gets no prefix and does not advance count.
        Logger.SetMessagePrefix(() => $"[{++count}] ");

        Logger.Information("a");
        Logger.Information("b");
        other.Information("c");

        Assert.Equal(new[] { "[1] a", "[2] b", "c" }, Messages);
    }

    [Fact]
    public void LoggerSection_LogsEnterAndLeave_AndScopesTheAmbientContext()
    {
        IReadOnlyDictionary<string, string> inside;
        // Inside the section the ambient context holds one entry whose key starts with Section
        // Load and whose value names the calling method plus a number. The entry is gone after
        // dispose, and the enter and leave entries carry that key with Enter or Leave.
        using (new LoggerSection(Logger, LogLevel.Debug, "Load"))
        {
            inside = LoggerContext.Get();
        }

        var section = Assert.Single(inside);
        Assert.StartsWith("Section Load ", section.Key);
        Assert.Matches($"^Scope {nameof(LoggerSection_LogsEnterAndLeave_AndScopesTheAmbientContext)}:\\d+$", section.Value);
        Assert.Null(LoggerContext.Get());
        Assert.Equal(new[] { "Enter Section", "Leave Section" }, Messages);
        Assert.Equal($"* {section.Key} = Enter", Provider.Entries[0].Exception.StackTrace);
        Assert.Equal($"* {section.Key} = Leave", Provider.Entries[1].Exception.StackTrace);
    }

    [Fact]
    public async Task LoggerContext_DisposeRestoresOuterValues_AndChildFlowsDoNotLeak()
    {
        // Set outside any Create scope writes to the ambient context of the current flow.
        LoggerContext.Set("A", "outer");
        using (var context = LoggerContext.Create())
        {
            // Inner values shadow outer ones and the last Set of a key wins. Disposing the scope
            // restores A to outer and drops B.
            context.Set("A", "inner");
            context.Set("B", "1");
            context.Set("B", "2");
            Assert.Equal("inner", LoggerContext.Get()["A"]);
            Assert.Equal("2", LoggerContext.Get()["B"]);
        }
        Assert.Equal(new Dictionary<string, string> { ["A"] = "outer" }, LoggerContext.Get());

        // A value set inside Task.Run stays in that task's flow and is not seen by the awaiting
        // caller.
        await Task.Run(() => LoggerContext.Set("C", "child"));
        Assert.False(LoggerContext.Get().ContainsKey("C"));

        // Setting A with no value removes it, and an empty context then reads as null, not as an
        // empty dictionary.
        LoggerContext.Set("A");
        Assert.Null(LoggerContext.Get());
    }
}
