/*
 * Tests how initializers run: sorted by Order but never before the tasks they name as
 * dependencies, with named and unnamed tasks mixed. It also checks that the host initializer
 * writes a summary with expanded settings to the console, which the test captures.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Hosting;

namespace Hosting.Tests;

public class InitializerTests
{
    private class Step(Steps steps, int order, string? name, params string[] dependencies) : IInitializeTask
    {
        public int Order => order;
        public string? Name => name;
        /// <summary>
        /// An empty dependency list is reported as null, so a task built with no dependencies looks
        /// like one that never set any.
        /// </summary>
        public string[]? Dependencies => dependencies.Length == 0 ? null : dependencies;

        public Task RunAsync(CancellationToken cancellationToken)
        {
            // Unnamed tasks record their order, so the test can tell them apart.
            steps.Add(name ?? "unnamed " + order);
            return Task.CompletedTask;
        }
    }

    /// <summary>Named by its class when it has no Name.</summary>
    private class Cleanup(Steps steps) : InitializeTask
    {
        protected override int Order => 0;
        /// <summary>
        /// Depends on "Schema", and Cache depends on this task through its class name "Cleanup".
        /// </summary>
        protected override string[]? Dependencies => ["Schema"];

        protected override Task RunAsync(CancellationToken cancellationToken)
        {
            steps.Add("cleanup");
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task RunInitializersAsync_RunsByOrder_AfterTheirDependencies()
    {
        var steps = new Steps();
        using var host = Hosts.Create(new(), s => s
            .AddScoped<IInitializeTask>(_ => new Step(steps, 1, "Data", "Schema"))
            .AddScoped<IInitializeTask>(_ => new Step(steps, 5, "Schema"))
            .AddScoped<IInitializeTask>(_ => new Step(steps, 3, "Cache", "Data", "Cleanup"))
            .AddScoped<IInitializeTask>(_ => new Cleanup(steps))
            .AddScoped<IInitializeTask>(_ => new Step(steps, 9, null))).BuildPlatform();

        await host.Services.RunInitializersAsync();

        // Schema has order 5, but Data and Cleanup need it, so it runs first; then Cleanup (0),
        // Data (1), Cache (3, after Data and Cleanup) and the unnamed task (9).
        Assert.Equal(["Schema", "cleanup", "Data", "Cache", "unnamed 9"], steps);
    }

    [Fact]
    public async Task HostInitializer_PrintsTheHostSummary()
    {
        using var host = Hosts.Create(new()
        {
            ["App:ApplicationName"] = "Shop",
            ["App:Version"] = "1.2",
            ["App:ServiceName"] = "ShopService",
            ["App:HostName"] = "pc1",
            ["App:CompanyName"] = "Acme",
            ["App:LocalDataPath"] = "/data/{:App:CompanyName}"
        }, s => s.AddTransient<IInitializeTask, HostInitializer>()).BuildPlatform();
        var output = new StringWriter();
        var console = Console.Out;
        // Swaps in a string writer and puts the console back in finally, so a failing initializer
        // cannot leave output redirected for later tests.
        Console.SetOut(output);
        try
        {
            await host.Services.RunInitializersAsync();
        }
        finally
        {
            Console.SetOut(console);
        }

        var text = output.ToString();
        Assert.Contains("Shop v1.2", text);
        // Service name and host name are expected to be joined by a colon, LocalDataPath is
        // expected with its variable expanded, and an unset setting such as App:SharedDataPath is
        // expected to be left out.
        Assert.Contains("with name ShopService:pc1", text);
        Assert.Contains("App:CompanyName: Acme", text);
        Assert.Contains("App:LocalDataPath: /data/Acme", text);
        Assert.DoesNotContain("App:SharedDataPath", text);
    }
}
