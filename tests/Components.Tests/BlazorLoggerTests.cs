/*
 * Runs the platform's Blazor logging against bUnit's recording JS runtime and checks the console
 * calls it makes. Each test builds a provider, logs, flushes the queue and then reads back every
 * recorded invocation. Each log entry and each exception is expected to open a collapsed group,
 * and each group must be closed.
 */
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.JSInterop;
using Platform.Hosting;
using Platform.Logging;

namespace Components.Tests;

public class BlazorLoggerTests : BunitContext
{
    /// <summary>
    /// The Blazor host's logging with its browser console provider on (Logging:Blazor:IsEnabled), over
    /// bUnit's in-process JS runtime registered as the WebAssembly host registers its own.
    /// </summary>
    private ServiceProvider BuildLogging()
    {
        // Loose mode lets console calls through without planning each one beforehand, and bUnit
        // still records them as invocations.
        JSInterop.Mode = JSRuntimeMode.Loose;
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Logging:Blazor:IsEnabled"] = "true" })
            .Build();
        var services = new ServiceCollection();
        services.AddSingleton<IJSRuntime>(JSInterop.JSRuntime);
        // The logging setup gets only an empty property dictionary and the in-memory configuration
        // above, whose flag switches the console provider on.
        services.AddLogging(builder => builder.InitializePlatformBlazorLogging(new HostBuilderContext(new Dictionary<object, object>()) { Configuration = configuration }));
        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Writes what is queued, as the host does at exit.
    /// </summary>
    private static async Task Flush(ServiceProvider provider) => await provider.GetRequiredService<ILoggerFlush>().FlushAsync();

    private IEnumerable<(string Identifier, object?[] Arguments)> Calls() =>
        JSInterop.Invocations.Select(i => (i.Identifier, i.Arguments.ToArray()));

    [Fact]
    public async Task An_entry_is_written_to_the_browser_console_as_a_collapsed_group_styled_by_level()
    {
        using (var provider = BuildLogging())
        {
            // The category has a namespace and a generic argument. The group title keeps only its
            // last name without the argument, while the log line repeats the category whole.
            provider.GetRequiredService<ILoggerFactory>().CreateLogger("Shop.Pages.Index<Item>")
                .LogWarning(new EventId(7, "Load"), "Stock is low\nsecond line");
            await Flush(provider);
        }

        var calls = Calls().ToArray();
        Assert.Equal(3, calls.Length);
        Assert.Equal("console.groupCollapsed", calls[0].Identifier);
        // The %c marker takes its styling from argument 1, orange for this warning. Argument 2
        // holds the event name and only the first line of the message.
        Assert.Equal("%cIndex", calls[0].Arguments[0]);
        Assert.StartsWith("background:orange;", (string)calls[0].Arguments[1]!);
        Assert.Equal("Load Stock is low", calls[0].Arguments[2]);
        Assert.Equal("console.log", calls[1].Identifier);
        // The event id is padded to five digits and followed by the event name in brackets and the
        // full category.
        Assert.EndsWith(" 00007 [Load] Shop.Pages.Index<Item>", (string)calls[1].Arguments[0]!);
        Assert.Equal("console.groupEnd", calls[2].Identifier);
    }

    [Fact]
    public async Task An_exception_and_its_inner_exception_are_nested_groups_each_closed()
    {
        using (var provider = BuildLogging())
        {
            provider.GetRequiredService<ILoggerFactory>().CreateLogger("Test")
                .LogError(new InvalidOperationException("outer", new ArgumentException("inner")), "Failed");
            await Flush(provider);
        }

        var calls = Calls().ToArray();
        var groups = calls.Where(c => c.Identifier == "console.groupCollapsed").Select(c => (string)c.Arguments[0]!).ToArray();
        // Groups open for the category first, then for the outer exception and then its inner one,
        // each titled by type name and message. The matching count of groupEnd calls, with one as
        // the last call, shows every group is closed.
        Assert.Equal(["%cTest", "Exception InvalidOperationException outer", "Exception ArgumentException inner"], groups);
        Assert.Equal(groups.Length, calls.Count(c => c.Identifier == "console.groupEnd"));
        Assert.Equal("console.groupEnd", calls[^1].Identifier);
    }
}
