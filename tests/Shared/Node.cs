using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.Hosting;
using Platform.MessageBus;

// The bus host reads the process-wide ServiceHost provider: the nodes are built one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A bus node as a program sets it up: the parts' registrations (045, 028, and what the test project adds in
/// <see cref="AddServices"/>) from settings, the program's MessageBusHost subclass, run as the platform runs a
/// background task.
/// </summary>
public sealed partial class Node : IAsyncDisposable
{
    private readonly CancellationTokenSource Stop = new();
    private readonly Task Run;

    public ServiceProvider Services { get; }
    public TestBus Bus { get; }

    public Node(string instance, params (string Key, string Value)[] settings)
    {
        var values = new Dictionary<string, string?>
        {
            ["App:ServiceName"] = "Test",
            ["App:HostName"] = "local",
            ["App:InstanceName"] = instance,
            ["MessageBus:Server:Timeout"] = "10s",
        };
        foreach (var (key, value) in settings) values[key] = value;
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(values).Build();

        var services = new ServiceCollection();
        services.AddSingleton<IConfiguration>(configuration);
        services.AddLogging();
        Platform.Services.Module.ConfigureServices(services, configuration);
        Platform.MessageBus.Module.ConfigureServices(services, configuration);
        services.AddSingleton<TestBus>();
        services.AddSingleton<IMessageBus>(s => s.GetRequiredService<TestBus>());
        AddServices(services, configuration);
        Services = services.BuildServiceProvider();

        ServiceHost.SetProvider(Services);
        Bus = Services.GetRequiredService<TestBus>();
        Run = ((IBackgroundTask)Bus).RunAsync(Stop.Token);
    }

    partial void AddServices(ServiceCollection services, IConfiguration configuration);

    partial void OnDisposed();

    public string Name => Bus.HostFullName;

    /// <summary>
    /// Cancelled when the node stops.
    /// </summary>
    public CancellationToken Token => Stop.Token;

    /// <summary>
    /// Waits until this node knows a remote host (through any transport) that serves or uses the topic.
    /// </summary>
    public Task<IMessageBusTransport[]> WaitForHostAsync(string host, string topic) =>
        Bus.WaitForTransportAsync(t => t.IncomingRegistrations.Any(r => r.HostFullName == host && (r.HasSlaveTopic(topic) || r.HasMasterTopic(topic))), TimeSpan.FromSeconds(20), CancellationToken.None);

    public async ValueTask DisposeAsync()
    {
        Stop.Cancel();
        try { await Run.WaitAsync(TimeSpan.FromSeconds(20)); } catch (OperationCanceledException) { }
        await Services.DisposeAsync();
        OnDisposed();
    }

    public static async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (!condition())
        {
            Assert.False(DateTime.UtcNow > until, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }
}

/// <summary>
/// The program's MessageBusHost subclass, in its plainest form.
/// </summary>
public class TestBus : MessageBusHost
{
}
