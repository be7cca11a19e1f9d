using System.Net;
using System.Net.Sockets;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.Hosting;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Data;
using Platform.MessageBus.Models;
using Platform.MessageBus.Rest.Slave;

// The bus host reads the process-wide ServiceHost provider: the nodes are built one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MessageBusData.Tests;

/// <summary>
/// A bus node as a program sets it up: the parts' registrations (045, 028, 008) from settings,
/// a MessageBusHost subclass run as the platform runs a background task; the serving node also
/// has a context on an in-memory SQLite database.
/// </summary>
public sealed class Node : IAsyncDisposable
{
    private readonly CancellationTokenSource Stop = new();
    private readonly Task Run;
    private readonly SqliteConnection? Connection;

    public ServiceProvider Services { get; }
    public TestBus Bus { get; }

    public Node(string instance, bool database, params (string Key, string Value)[] settings)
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
        Platform.MessageBus.Rest.Slave.Module.ConfigureServices(services, configuration);
        services.AddSingleton<TestBus>();
        services.AddSingleton<IMessageBus>(s => s.GetRequiredService<TestBus>());
        if (database)
        {
            Connection = new SqliteConnection("Data Source=:memory:");
            Connection.Open();
            services.AddDbContext<ShopContext>(o => o.UseSqlite(Connection));
        }
        Services = services.BuildServiceProvider();
        if (database)
        {
            using var scope = Services.CreateScope();
            scope.ServiceProvider.GetRequiredService<ShopContext>().Database.EnsureCreated();
        }

        ServiceHost.SetProvider(Services);
        Bus = Services.GetRequiredService<TestBus>();
        Run = ((IBackgroundTask)Bus).RunAsync(Stop.Token);
    }

    public string Name => Bus.HostFullName;

    public CancellationToken Token => Stop.Token;

    public Task<IMessageBusTransport[]> WaitForHostAsync(string host, string topic) =>
        Bus.WaitForTransportAsync(t => t.IncomingRegistrations.Any(r => r.HostFullName == host && (r.HasSlaveTopic(topic) || r.HasMasterTopic(topic))), TimeSpan.FromSeconds(20), CancellationToken.None);

    public async ValueTask DisposeAsync()
    {
        Stop.Cancel();
        try { await Run.WaitAsync(TimeSpan.FromSeconds(20)); } catch (OperationCanceledException) { }
        await Services.DisposeAsync();
        Connection?.Dispose();
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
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

public class TestBus : MessageBusHost
{
}

public class Note
{
    public int Id { get; set; }
    public string Text { get; set; } = "";
}

public class ShopContext(DbContextOptions<ShopContext> options) : DbContext(options)
{
    public DbSet<Note> Notes => Set<Note>();
}

/// <summary>
/// The data server for Note, as a program declares one.
/// </summary>
public class NoteDataServer(Microsoft.Extensions.Logging.ILoggerFactory loggerFactory, IMessageBus messageBus, IServiceScopeFactory scopeFactory)
    : MessageBusDataServer<ShopContext, Note>(loggerFactory, messageBus, scopeFactory)
{
}

/// <summary>
/// The data client for Note, as the code generator writes one.
/// </summary>
public class NoteDataClient(IMessageBus messageBus) : MessageBusDataClient<Note>(messageBus)
{
}

/// <summary>
/// The context's subject handlers on the serving side: the context subjects and the Note set.
/// </summary>
public class ShopHandlers : MessageBusContextHandler<ShopContext>
{
    public ShopHandlers(IMessageBus messageBus) : base(messageBus)
    {
        AddEntitySet<Note>();
    }

    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
}

public class ShopSlave : MessageBusContextSlave<ShopHandlers>
{
    public ShopSlave(IMessageBus messageBus) : base(messageBus) { }
    private ShopSlave(ShopSlave source) : base(source) { }
    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
    public override IMessageBusTopicSlave Clone() => new ShopSlave(this);
}

public class ShopMasterHandlers(IMessageBus messageBus) : Platform.MessageBus.Rest.MessageBusRestMasterHandler(messageBus)
{
    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
}

public class ShopMaster : Platform.MessageBus.Rest.MessageBusRestMaster<ShopMasterHandlers>
{
    public ShopMaster(IMessageBus messageBus) : base(messageBus) { }
    private ShopMaster(ShopMaster source) : base(source) { }
    public override string ContextName => "Shop";
    public override string TopicName => "ShopData";
    public override IMessageBusTopicMaster Clone() => new ShopMaster(this);
}

public static class Topics
{
    public static TopicInfo[] Of(params string[] names) => names.Select(n => new TopicInfo { Name = n, Version = "1" }).ToArray();
}
