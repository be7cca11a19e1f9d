using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Hosting;

namespace HostingWeb.Tests;

/// <summary>
/// The in-process hosts share ServiceHost, Environment.ExitCode, the console and the current
/// directory, so they run one at a time; the program's own runs are processes of their own.
/// </summary>
[CollectionDefinition("Host", DisableParallelization = true)]
public class HostCollection
{
}

internal static class Hosts
{
    public static readonly TimeSpan Wait = TimeSpan.FromSeconds(20);

    /// <summary>
    /// A console host as a program builds it (UseConsole), with the test's settings on top and a
    /// background task that records that it ran.
    /// </summary>
    public static IHostBuilder Console(Dictionary<string, string?> settings, Func<IHostExit, Task> task, List<string> ran)
    {
        return PlatformConsoleApplication.CreateBuilder(typeof(Hosts).Assembly)
            .ConfigureAppConfiguration(b => b.AddInMemoryCollection(settings))
            .ConfigureServices(s => s.AddSingleton<IBackgroundTask>(new Job(task, ran)));
    }
}

internal class Job(Func<IHostExit, Task> task, List<string> ran) : BackgroundTask
{
    protected override async Task OnRunAsync(CancellationToken cancellationToken)
    {
        lock (ran)
            ran.Add("job");
        await task(ServiceProvider.GetRequiredService<IHostExit>());
    }
}
