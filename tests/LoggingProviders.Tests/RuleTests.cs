/*
 * Tests the rules shared by the Platform logging providers, not their sinks. Each provider reads
 * IsEnabled from its own Logging alias section and follows configuration reloads, and one
 * ILoggerFlush flushes all of them. Queued entries are written without a flush. The tests also
 * cover the database cleanup switch and insert command, file roll-over by size, retention, cutting
 * long details into a separate file, exception text and the batch message's JSON round trip. Add
 * maps each alias to its registration call so theories can pick a provider by name. Subscribe
 * collects interactive batches for tests that wait on them.
 */
using System.Data;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Logging.DatabaseLogger;
using Platform.Logging.InteractiveLogger;

namespace LoggingProviders.Tests;

/// <summary>
/// The rules the providers rest on: the IsEnabled switch, batching and flushing, file roll-over,
/// retention, the detail size cap, exception text and the message's JSON shape.
/// </summary>
public class RuleTests
{
    private static readonly Dictionary<string, Action<ILoggingBuilder, IConfiguration>> Add = new()
    {
        ["Console"] = (b, c) => b.AddPlatformConsoleLogger(c),
        ["Debug"] = (b, c) => b.AddPlatformDebugLogger(c),
        ["File"] = (b, c) => b.AddPlatformFileLogger(c),
        ["Http"] = (b, c) => b.AddPlatformHttpLogger(c),
        ["Database"] = (b, c) => b.AddPlatformDatabaseLogger(c),
        ["Interactive"] = (b, c) => b.AddPlatformInteractiveLogger(c),
    };

    [Theory]
    [InlineData("Console", "Console", true)]
    [InlineData("Debug", "Debug", true)]
    [InlineData("File", "File", true)]
    [InlineData("Http", "Http", true)]
    [InlineData("Database", "Database", true)]
    [InlineData("Interactive", "Interactive", true)]
    [InlineData("File", "Console", false)]
    [InlineData("Interactive", null, false)]
    public void Each_provider_is_switched_by_its_own_alias(string provider, string? switchedOn, bool enabled)
    {
        var settings = new Dictionary<string, string?>();
        if (switchedOn != null)
            settings[$"Logging:{switchedOn}:IsEnabled"] = "true";
        using var host = new Host(settings, Add[provider]);
        Assert.Equal(enabled, host.Logger.IsEnabled(LogLevel.Information));
    }

    [Fact]
    public void A_configuration_reload_switches_the_provider()
    {
        using var host = new Host(new() { ["Logging:Interactive:IsEnabled"] = "false" }, Add["Interactive"]);
        Assert.False(host.Logger.IsEnabled(LogLevel.Information));
        // The in-memory value is changed and Reload is raised on the same root. The logger built
        // before the change then reports enabled, so the switch follows a reload without
        // rebuilding the logger or the provider.
        host.Configuration["Logging:Interactive:IsEnabled"] = "true";
        host.Configuration.Reload();
        Assert.True(host.Logger.IsEnabled(LogLevel.Information));
    }

    private static (PlatformInteractiveLoggerSubscription, List<PlatformBatchLoggerMessage[]>) Subscribe()
    {
        var batches = new List<PlatformBatchLoggerMessage[]>();
        var subscription = new PlatformInteractiveLoggerSubscription();
        // The handler locks batches because events can arrive on a thread other than the test's.
        subscription.Raised += (_, args) => { lock (batches) batches.Add(args.Messages); };
        return (subscription, batches);
    }

    [Fact]
    public async Task ILoggerFlush_is_registered_once_and_flushes_every_provider()
    {
        var (subscription, batches) = Subscribe();
        // Three providers are registered, yet a single ILoggerFlush service exists. Its flush
        // reaches both the Interactive event and the File provider's day file. Console is
        // registered but left off, since its switch is not set.
        using var host = new Host(new() { ["Logging:File:IsEnabled"] = "true", ["Logging:Interactive:IsEnabled"] = "true", ["Logging:File:Filename"] = "app" },
            Add["Console"], Add["File"], Add["Interactive"]);
        host.Logger.LogInformation("flushed");
        await host.FlushAsync();
        subscription.Dispose();
        Assert.Single(host.Services.GetServices<ILoggerFlush>());
        Assert.Single(batches);
        Assert.Contains("flushed", File.ReadAllText(Path.Combine(host.Folder, $"app_{DateTime.Now:yyyy-MM-dd}.log")));
    }

    [Fact]
    public async Task ILogger_FlushAsync_flushes_the_providers()
    {
        var (subscription, batches) = Subscribe();
        using var host = new Host(new() { ["Logging:Interactive:IsEnabled"] = "true" }, Add["Interactive"]);
        host.Logger.LogInformation("flushed");
        // FlushAsync is called on the ILogger itself and reaches the Interactive provider just as
        // ILoggerFlush does.
        await host.Logger.FlushAsync();
        subscription.Dispose();
        Assert.Equal("flushed", Assert.Single(Assert.Single(batches)).Message);
    }

    [Fact]
    public async Task Queued_entries_are_written_in_the_background_without_a_flush()
    {
        var (subscription, batches) = Subscribe();
        using var host = new Host(new() { ["Logging:Interactive:IsEnabled"] = "true" }, Add["Interactive"]);
        host.Logger.LogInformation("later");
        // Right after logging nothing has been raised yet. The loop then polls for up to about
        // five seconds (50 × 100 ms) for the background writer to raise the batch.
        Assert.Empty(batches);
        for (var i = 0; i < 50 && batches.Count == 0; i++)
            await Task.Delay(100);
        subscription.Dispose();
        Assert.Equal("later", Assert.Single(Assert.Single(batches)).Message);
    }

    /// <summary>
    /// Exposes the protected IsCleanupConfigured so the theory can read it.
    /// </summary>
    private sealed class DatabaseProvider(IConfiguration configuration) : PlatformDatabaseLoggerProvider(configuration)
    {
        public bool CleanupConfigured => IsCleanupConfigured();
    }

    [Theory]
    [InlineData("true", null, null, null, true)]
    [InlineData("true", "0", null, null, false)]
    [InlineData("true", null, null, "0", false)]
    [InlineData("true", "0", "1000", null, true)]
    [InlineData("false", null, null, null, false)]
    public void Database_cleanup_needs_the_provider_on_and_a_limit(string enabled, string? days, string? rows, string? generalDays, bool expected)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Logging:Database:IsEnabled"] = enabled,
            ["Logging:Database:RetentionInDays"] = days,
            ["Logging:Database:RowCountLimit"] = rows,
            ["Logging:RetentionInDays"] = generalDays,
        }).Build();
        using var provider = new DatabaseProvider(configuration);
        Assert.Equal(expected, provider.CleanupConfigured);
    }

    [Fact]
    public void Database_insert_sends_every_column_as_a_parameter()
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Logging:Database:ServerName"] = "srv" }).Build();
        using var provider = new PlatformDatabaseLoggerProvider(configuration);
        var message = new PlatformBatchLoggerMessage { Category = "cat", LogLevel = LogLevel.Error, EventId = 7, Message = "text", Timestamp = DateTimeOffset.Now };
        using var command = provider.CreateInsertCommand(new SqlConnection(), message);
        Assert.StartsWith("INSERT INTO Loggings(", command.CommandText);
        Assert.Equal("srv", command.Parameters["@servername"].Value);
        Assert.Equal((int)LogLevel.Error, command.Parameters["@level"].Value);
        // A missing event name and a missing exception are sent as DBNull.Value, so those
        // parameters still exist with no value.
        Assert.Equal(DBNull.Value, command.Parameters["@eventname"].Value);
        Assert.Equal(DBNull.Value, command.Parameters["@exception"].Value);
        message.Exception = new PlatformBatchLoggerExceptionDetails(new InvalidOperationException("boom"));
        using var withException = provider.CreateInsertCommand(new SqlConnection(), message);
        Assert.Equal(SqlDbType.NVarChar, withException.Parameters["@exception"].SqlDbType);
        // An exception that was never thrown has no stack trace, so the text is only its type name
        // and message followed by a newline, and it is sent as NVarChar.
        Assert.Equal("InvalidOperationException: boom" + Environment.NewLine, withException.Parameters["@exception"].Value);
    }

    /// <summary>
    /// Builds the smallest message LogFile is given here: text, local timestamp and a category.
    /// </summary>
    private static PlatformBatchLoggerMessage Message(string text) => new() { Message = text, Timestamp = DateTimeOffset.Now, Category = "c" };

    [Fact]
    public async Task File_rolls_over_at_the_size_limit()
    {
        // No provider is added. LogFile is driven directly with a 10-byte limit, so each write
        // after the first finds the current file already past the limit.
        using var host = new Host(new() { ["Logging:File:FileSizeLimit"] = "10", ["Logging:File:Filename"] = "roll" });
        var file = new LogFile(host.Configuration, "File");
        await file.WriteMessagesAsync(new[] { Message("first") }, default);
        await file.WriteMessagesAsync(new[] { Message("second") }, default);
        await file.WriteMessagesAsync(new[] { Message("third") }, default);
        var day = $"{DateTime.Now:yyyy-MM-dd}";
        // Each roll-over renames the day file with the next counter. first ends up in _0001 and
        // second in _0002, and the latest text stays in the plain day file.
        Assert.Contains("first", File.ReadAllText(Path.Combine(host.Folder, $"roll_{day}_0001.log")));
        Assert.Contains("second", File.ReadAllText(Path.Combine(host.Folder, $"roll_{day}_0002.log")));
        Assert.Contains("third", File.ReadAllText(Path.Combine(host.Folder, $"roll_{day}.log")));
    }

    [Fact]
    public async Task File_provider_deletes_files_older_than_the_retention()
    {
        using var host = new Host(new() { ["Logging:File:IsEnabled"] = "true", ["Logging:File:RetentionInDays"] = "3", ["Logging:File:Filename"] = "keep" });
        var old = Path.Combine(host.Folder, $"keep_{DateTime.Now.AddDays(-5):yyyy-MM-dd}.log");
        var recent = Path.Combine(host.Folder, $"keep_{DateTime.Now.AddDays(-1):yyyy-MM-dd}.log");
        File.WriteAllText(old, "old");
        File.WriteAllText(recent, "recent");
        // Resolving ILoggerProvider creates the File provider, and that alone leads to the
        // cleanup, since nothing is logged.
        using var services = new ServiceCollection().AddLogging(b => b.AddPlatformFileLogger(host.Configuration)).BuildServiceProvider();
        services.GetRequiredService<ILoggerProvider>();
        // Polls for up to about five seconds. The file five days old is past RetentionInDays 3,
        // while the file one day old must stay.
        for (var i = 0; i < 50 && File.Exists(old); i++)
            await Task.Delay(100);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
        services.GetRequiredService<ILoggerProvider>().Dispose();
    }

    [Fact]
    public async Task Long_details_are_cut_and_written_to_a_detail_file()
    {
        using var host = new Host(new()
        {
            ["Logging:File:IsEnabled"] = "true", ["Logging:File:Filename"] = "detail",
            ["Logging:File:MaximumDetailSize"] = "20", ["Logging:File:UseExternalDetailFiles"] = "true"
        }, Add["File"]);
        host.Logger.LogError(new InvalidOperationException("a message longer than twenty"), "failed");
        await host.FlushAsync();
        var text = File.ReadAllText(Path.Combine(host.Folder, $"detail_{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.DoesNotContain("twenty", text);
        var link = text.Split(Environment.NewLine).Single(l => l.Contains("file://")).Trim();
        Assert.Contains("InvalidOperationException: a message longer than twenty", File.ReadAllText(new Uri(link).LocalPath));
    }

    [Fact]
    public void Exception_text_shows_details_then_the_exception_chain_and_is_capped()
    {
        Exception error;
        try { throw new InvalidOperationException("outer", new ArgumentException("inner")); }
        catch (Exception e) { error = new LoggerDetails("* user = 42", e); }
        var details = new PlatformBatchLoggerExceptionDetails(error);
        // Each line starts with the given prefix. The LoggerDetails text comes first, then each
        // exception's type and message followed by its frames with three more spaces, with the
        // inner exception last.
        var text = details.ToText("  ", null);
        var lines = text.Split(Environment.NewLine);
        Assert.Equal("  * user = 42", lines[0]);
        Assert.Equal("  InvalidOperationException: outer", lines[1]);
        Assert.StartsWith("     at ", lines[2]);
        // Index ^2 is used because the text ends with a newline, which leaves an empty last
        // element after the split.
        Assert.Equal("  ArgumentException: inner", lines[^2]);
        // A limit of 19 keeps the first 19 characters, then adds ... and a newline.
        Assert.Equal(text[..19] + "..." + Environment.NewLine, details.ToText("  ", 19));
    }

    [Fact]
    public void Message_survives_a_json_round_trip()
    {
        var message = new PlatformBatchLoggerMessage
        {
            Timestamp = DateTimeOffset.Now, Source = "10.0.0.1", Category = "cat", LogLevel = LogLevel.Warning, EventId = 3, EventName = "ev", ThreadId = 9, Message = "text",
            Exception = new PlatformBatchLoggerExceptionDetails(new AggregateException(new InvalidOperationException("a"), new ArgumentException("b")))
        };
        // The message is serialized inside an array, the shape the Http test reads from the
        // request. Serializing the copy must then give exactly the original's JSON.
        var copy = JsonSerializer.Deserialize<PlatformBatchLoggerMessage[]>(JsonSerializer.Serialize(new[] { message }))!.Single();
        Assert.Equal(JsonSerializer.Serialize(message), JsonSerializer.Serialize(copy));
        // The AggregateException's two inner exceptions survive as details that keep their
        // messages in order.
        Assert.Equal(new[] { "a", "b" }, copy.Exception!.InnerExceptions!.Select(e => e.Message));
        Assert.Equal(LogLevel.Warning, copy.LogLevel);
    }
}
