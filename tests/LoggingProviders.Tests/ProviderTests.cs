/*
 * Checks that each Platform logging provider delivers one entry to its sink after a flush: the
 * console, the trace listeners, a daily file, an HTTP endpoint, a database writer and the
 * interactive event. Each provider is added through its AddPlatform*Logger extension on a test
 * Host with its IsEnabled switch on. Tests that change process-wide state, namely Console.Out,
 * Trace.Listeners and an interactive subscription, put it back in finally blocks. Thrown throws
 * and catches an exception so it has a real stack trace, then wraps it in LoggerDetails, so the
 * providers have both details and an exception to print.
 */
using System.Diagnostics;
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Logging.DatabaseLogger;
using Platform.Logging.InteractiveLogger;

namespace LoggingProviders.Tests;

/// <summary>
/// Each provider's job: an entry logged through it reaches its sink after a flush.
/// </summary>
public class ProviderTests
{
    private static Exception Thrown()
    {
        try { throw new InvalidOperationException("boom"); }
        catch (Exception e) { return new LoggerDetails("user = 42", e); }
    }

    [Fact]
    public async Task Console_writes_level_message_details_and_exception()
    {
        var original = Console.Out;
        var output = new StringWriter();
        // Console.Out is swapped before the host exists and restored only after the host is
        // disposed, so every write lands in the StringWriter.
        Console.SetOut(output);
        try
        {
            using var host = new Host(new() { ["Logging:Console:IsEnabled"] = "true" }, (b, c) => b.AddPlatformConsoleLogger(c));
            host.Logger.LogWarning(Thrown(), "hello console");
            await host.FlushAsync();
        }
        finally
        {
            Console.SetOut(original);
        }
        var text = output.ToString();
        Assert.Contains("warn: ", text);
        Assert.Contains(" hello console", text);
        // The details and the exception lines are indented by six spaces under the level line.
        Assert.Contains("      user = 42", text);
        Assert.Contains("      InvalidOperationException: boom", text);
    }

    [Fact]
    public async Task Debug_writes_to_the_trace_listeners()
    {
        var output = new StringWriter();
        var listener = new TextWriterTraceListener(output);
        Trace.Listeners.Add(listener);
        try
        {
            using var host = new Host(new() { ["Logging:Debug:IsEnabled"] = "true" }, (b, c) => b.AddPlatformDebugLogger(c));
            host.Logger.LogError(new EventId(42, "Named"), "hello debug");
            await host.FlushAsync();
            // The listener is flushed before it is removed, so its buffered text reaches the
            // StringWriter before that text is read.
            listener.Flush();
        }
        finally
        {
            Trace.Listeners.Remove(listener);
        }
        Assert.Contains("fail ", output.ToString());
        Assert.Contains("hello debug", output.ToString());
        // The event id is printed padded to five digits, followed by its name in brackets.
        Assert.Contains("00042 [Named]", output.ToString());
    }

    [Fact]
    public async Task File_appends_to_the_days_file_named_after_the_app()
    {
        using var host = new Host(new() { ["Logging:File:IsEnabled"] = "true", ["App:ServiceName"] = "svc", ["App:HostName"] = "web_1" },
            (b, c) => b.AddPlatformFileLogger(c));
        host.Logger.LogInformation("hello file");
        await host.FlushAsync();
        // The name joins ServiceName and HostName with a dash, writes the underscore of web_1 as a
        // dash and adds the local date. Host points Path at its temp folder.
        var text = File.ReadAllText(Path.Combine(host.Folder, $"svc-web-1_{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.Contains("info ", text);
        Assert.Contains("     hello file", text);
    }

    [Fact]
    public async Task Http_posts_the_batch_as_json()
    {
        var port = RunningProgram.FreePort();
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // The listener task answers one request with 200 and returns its path and the deserialized
        // batch. It is waiting before the host posts.
        var received = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var messages = await JsonSerializer.DeserializeAsync<PlatformBatchLoggerMessage[]>(context.Request.InputStream);
            context.Response.StatusCode = 200;
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, messages!);
        });
        using var host = new Host(new() { ["Logging:Http:IsEnabled"] = "true", ["Logging:Http:Address"] = $"http://127.0.0.1:{port}" },
            (b, c) => b.AddPlatformHttpLogger(c));
        host.Logger.LogInformation("hello http");
        await host.FlushAsync();
        var (path, messages) = await received.WaitAsync(TimeSpan.FromSeconds(10));
        // The provider posts to /api/logging under the configured address.
        Assert.Equal("/api/logging", path);
        Assert.Equal("hello http", Assert.Single(messages).Message);
    }

    private sealed class ListWriter : IPlatformBatchLoggerWriter
    {
        public readonly List<PlatformBatchLoggerMessage> Messages = new();

        /// <summary>
        /// Collects every batch the Database provider hands to the writer it was given.
        /// </summary>
        public void WriteMessages(IEnumerable<PlatformBatchLoggerMessage> messages) => Messages.AddRange(messages);
    }

    [Fact]
    public async Task Database_with_a_writer_hands_the_batch_to_the_writer()
    {
        var writer = new ListWriter();
        using var host = new Host(new() { ["Logging:Database:IsEnabled"] = "true" }, (b, c) => b.AddPlatformDatabaseLogger(c, writer));
        host.Logger.LogInformation("hello database");
        await host.FlushAsync();
        Assert.Equal("hello database", Assert.Single(writer.Messages).Message);
    }

    [Fact]
    public async Task Interactive_raises_one_event_per_batch()
    {
        var batches = new List<PlatformBatchLoggerMessage[]>();
        // The subscription is disposed in finally whether or not the host steps throw, so later
        // tests are not fed this handler.
        PlatformInteractiveLoggerEventHandler handler = (_, args) => batches.Add(args.Messages);
        var subscription = new PlatformInteractiveLoggerSubscription();
        subscription.Raised += handler;
        try
        {
            using var host = new Host(new() { ["Logging:Interactive:IsEnabled"] = "true" }, (b, c) => b.AddPlatformInteractiveLogger(c));
            host.Logger.LogInformation("one");
            host.Logger.LogInformation("two");
            host.Logger.LogInformation("three");
            await host.FlushAsync();
        }
        finally
        {
            subscription.Dispose();
        }
        // Three entries logged before one flush arrive as a single event that holds all three, in
        // order.
        Assert.Equal(new[] { "one", "two", "three" }, Assert.Single(batches).Select(m => m.Message));
    }
}
