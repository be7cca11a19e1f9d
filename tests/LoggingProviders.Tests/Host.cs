using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;

// Console output, trace listeners and the interactive subscriber list are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LoggingProviders.Tests;

/// <summary>
/// A configuration root and a service provider whose logging was set up by the given
/// AddPlatform*Logger calls, as a host does it; plus a temp folder removed on dispose.
/// </summary>
internal sealed class Host : IDisposable
{
    public readonly string Folder = Directory.CreateTempSubdirectory("logging-tests").FullName;
    public readonly IConfigurationRoot Configuration;
    public readonly ServiceProvider Services;

    public Host(Dictionary<string, string?> settings, params Action<ILoggingBuilder, IConfiguration>[] add)
    {
        // Http's Path is the address path, so its fallback log is not redirected here.
        foreach (var alias in new[] { "Console", "Debug", "File", "Database", "Interactive" })
            settings.TryAdd($"Logging:{alias}:Path", Folder);
        Configuration = new ConfigurationBuilder().AddInMemoryCollection(settings).Build();
        Services = new ServiceCollection()
            .AddLogging(builder =>
            {
                foreach (var a in add)
                    a(builder, Configuration);
            })
            .BuildServiceProvider();
    }

    public ILogger Logger => Services.GetRequiredService<ILogger<Host>>();

    public Task FlushAsync() => Services.GetRequiredService<ILoggerFlush>().FlushAsync();

    public void Dispose()
    {
        foreach (var provider in Services.GetServices<ILoggerProvider>())
            provider.Dispose();
        Services.Dispose();
        Directory.Delete(Folder, true);
    }
}
