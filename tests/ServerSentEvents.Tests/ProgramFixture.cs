using System.Reflection;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace ServerSentEvents.Tests;

[CollectionDefinition("Program", DisableParallelization = true)]
public class ProgramCollection : ICollectionFixture<ProgramFixture>
{
}

/// <summary>
/// The back-end program run in the test process through its own entry point, with its own
/// settings (ports and a database file of its own); Services is its container.
/// </summary>
public sealed class ProgramFixture : IAsyncLifetime
{
    public string Url { get; } = $"http://127.0.0.1:{RunningProgram.FreePort()}";
    private readonly string Database = Path.Combine(Path.GetTempPath(), $"sse-{Guid.NewGuid():N}.db");
    public string Events => Url + "/api/v1/events";
    public IServiceProvider Services { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("Urls", Url);
        Environment.SetEnvironmentVariable("Logging__File__IsEnabled", "false");
        Environment.SetEnvironmentVariable("MessageBus__Server__Addresses__0", $"tcp://127.0.0.1:{RunningProgram.FreePort()}");
        Environment.SetEnvironmentVariable("Dns__Server__Addresses__0", $"udp:127.0.0.1:{RunningProgram.FreePort()}");
        Environment.SetEnvironmentVariable("Database__ConnectionString", $"Data Source={Database}");
        var entryPoint = Assembly.Load("BackEnd").EntryPoint!;
        new Thread(() => entryPoint.Invoke(null, new object[] { Array.Empty<string>() })) { IsBackground = true }.Start();
        using var client = new HttpClient();
        await RunningProgram.GetAsync(client, Url);
        Services = Platform.ServiceHost.ServiceProvider;
    }

    public Task DisposeAsync()
    {
        Services.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        Environment.ExitCode = 0;
        return Task.CompletedTask;
    }

    /// <summary>
    /// Sends until the expected item arrives (a stream opens, or a subscription reaches the server,
    /// a little after the call that asks for it); every item read is kept in the list.
    /// </summary>
    public static async Task SendUntilReceivedAsync(Func<Task> send, ChannelReader<string> received, string expected, List<string> seen)
    {
        var until = DateTime.UtcNow.AddSeconds(30);
        while (DateTime.UtcNow < until)
        {
            await send();
            using var wait = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            try
            {
                while (true)
                {
                    var item = await received.ReadAsync(wait.Token);
                    seen.Add(item);
                    if (item == expected)
                        return;
                }
            }
            catch (OperationCanceledException)
            {
            }
        }
        Assert.Fail($"\"{expected}\" did not arrive; seen: {string.Join(", ", seen)}");
    }
}
