using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Hosting;
using Platform.Hosting.Configuration;

// The hosts share ServiceHost, Environment.ExitCode and the console.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Hosting.Tests;

/// <summary>
/// A host joined the way a program joins 002: UsePlatform, the default settings as the first
/// configuration layer, host logging, HostExit and HostBackgroundTask.
/// </summary>
internal static class Hosts
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    public static IHostBuilder Create(Dictionary<string, string?> settings, Action<IServiceCollection> services)
    {
        var builder = new HostBuilder().UsePlatform(typeof(Hosts).Assembly);
        var defaults = (DefaultSettingsConfigurationSource)builder.Properties[HostBuilderKeys.DefaultSettings];
        builder.ConfigureAppConfiguration(b => b.Add(defaults).AddInMemoryCollection(settings));
        builder.ConfigureLogging((c, l) => l.AddHostLogging(c.Configuration));
        builder.ConfigureServices((c, s) =>
        {
            s.AddSingleton<IHostExit, HostExit>();
            s.AddHostedService<HostBackgroundTask>();
            services(s);
        });
        return builder;
    }

    public static Dictionary<string, string?> ExitWhenDone() => new()
    {
        ["App:ExitWhenBackgroundTasksComplete"] = "true",
        ["App:ExitWhenBackgroundTaskFailed"] = "true"
    };
}

/// <summary>
/// What the program's parts did, in order.
/// </summary>
internal class Steps : List<string>
{
    public int Created;

    public new void Add(string step)
    {
        lock (this)
            base.Add(step);
    }
}
