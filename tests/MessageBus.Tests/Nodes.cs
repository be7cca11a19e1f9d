using System.Reactive.Linq;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform;
using Platform.Hosting;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;

// The bus host reads the process-wide ServiceHost provider: the nodes are built one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MessageBus.Tests;

/// <summary>
/// A bus node as a program sets it up: the parts' registrations (045, 028) from settings, the
/// program's MessageBusHost subclass, run as the platform runs a background task.
/// </summary>
public sealed class Node : IAsyncDisposable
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
        services.AddScoped<UpperHandler>();
        Services = services.BuildServiceProvider();

        ServiceHost.SetProvider(Services);
        Bus = Services.GetRequiredService<TestBus>();
        Run = ((IBackgroundTask)Bus).RunAsync(Stop.Token);
    }

    public string Name => Bus.HostFullName;

    /// <summary>
    /// Cancelled when the node stops.
    /// </summary>
    public CancellationToken Token => Stop.Token;

    /// <summary>
    /// Waits until this node knows a remote host (through any transport) that serves or uses the
    /// topic.
    /// </summary>
    public Task<IMessageBusTransport[]> WaitForHostAsync(string host, string topic) =>
        Bus.WaitForTransportAsync(t => t.IncomingRegistrations.Any(r => r.HostFullName == host && (r.HasSlaveTopic(topic) || r.HasMasterTopic(topic))), TimeSpan.FromSeconds(20), CancellationToken.None);

    public async ValueTask DisposeAsync()
    {
        Stop.Cancel();
        try { await Run.WaitAsync(TimeSpan.FromSeconds(20)); } catch (OperationCanceledException) { }
        await Services.DisposeAsync();
    }
}

/// <summary>
/// The program's MessageBusHost subclass, in its plainest form.
/// </summary>
public class TestBus : MessageBusHost
{
}

/// <summary>
/// The "Echo" topic's subject handlers on the serving (slave) side, registered as generated topic
/// handlers do.
/// </summary>
public class EchoSlaveHandlers : MessageBusTopicHandler
{
    public List<string> Notes { get; } = new();

    public EchoSlaveHandlers(IMessageBus messageBus) : base(messageBus)
    {
        AddSubjectHandler(MessageType.Request, "Upper", (scope, message, token) => CreateSubjectHandler<UpperHandler>(scope, message).RunAsync(token));
        AddSubjectHandler(MessageType.Request, "Fail", (scope, message, token) => throw new InvalidOperationException("no " + message.GetContent<string>()));
        AddSubjectHandler(MessageType.Request, "Subscribe", (scope, message, token) => CreateSubjectHandler<UpperHandler>(scope, message).SubscribeAsync(token));
        AddSubjectHandler(MessageType.Command, "Note", (scope, message, token) =>
        {
            lock (Notes) Notes.Add(message.GetContent<string>()!);
            return Task.CompletedTask;
        });
    }

    public override string TopicName => "Echo";
}

/// <summary>
/// One per message, in the message's scope.
/// </summary>
public class UpperHandler : MessageBusSubjectHandler
{
    public static readonly HashSet<int> Scopes = new();

    private IMessageBus Bus => Message!.Transport.MessageBus;

    public Task RunAsync(CancellationToken token)
    {
        lock (Scopes) Scopes.Add(GetHashCode());
        return Bus.SendResponseAsync(Message!, Message!.GetContent<string>()!.ToUpperInvariant(), token);
    }

    public Task SubscribeAsync(CancellationToken token)
    {
        var request = Message!.GetContent<MessageBusSubscriptionRequest>()!;
        if (request.Subscribe) AddSubscription(Message.MessageHeader, request.SubscriptionKey);
        else RemoveSubscription(Message.MessageHeader, request.SubscriptionKey);
        return Bus.SendResponseAsync(Message, new Item { Text = "initial", Tag = "a" }, token);
    }
}

/// <summary>
/// The "Echo" topic's subjects on the using (master) side: events arrive here.
/// </summary>
public class EchoMasterHandlers : MessageBusTopicHandler
{
    public System.Reactive.Subjects.Subject<Item> Items { get; } = new();
    public List<string> Events { get; } = new();

    public EchoMasterHandlers(IMessageBus messageBus) : base(messageBus)
    {
        AddSubjectHandler(MessageType.Event, "Changed", (scope, message, token) =>
        {
            lock (Events) Events.Add(message.GetContent<string>()!);
            return Task.CompletedTask;
        });
        AddSubjectHandler(MessageType.Event, "Item", (scope, message, token) =>
        {
            Items.OnNext(message.GetContent<Item>()!);
            return Task.CompletedTask;
        });
    }

    public override string TopicName => "Echo";
}

public class EchoMaster : MessageBusTopicMaster<EchoMasterHandlers>
{
    public EchoMaster(IMessageBus messageBus) : base(messageBus) { }
    private EchoMaster(EchoMaster source) : base(source) { }
    public override string TopicName => "Echo";
    public override IMessageBusTopicMaster Clone() => new EchoMaster(this);
    public EchoMasterHandlers Handlers => MessageHandlers;
}

public class EchoSlave : MessageBusTopicSlave<EchoSlaveHandlers>
{
    public EchoSlave(IMessageBus messageBus) : base(messageBus) { }
    private EchoSlave(EchoSlave source) : base(source) { }
    public override string TopicName => "Echo";
    public override IMessageBusTopicSlave Clone() => new EchoSlave(this);
    public EchoSlaveHandlers Handlers => MessageHandlers;
}

public class Item : IObjectWithTag
{
    public string Text { get; set; } = "";
    public string Tag { get; set; } = "";
}

public class ItemSubscription : MessageBusSubscriptionEnumerable<Item, ItemSubscription>
{
    public ItemSubscription(IMessageBusTopicMaster master, MessageBusSubscriptionRequest request, IObservable<Item> items) : base(master, "Subscribe", request, items) { }
}

public static class Topics
{
    public static readonly TopicInfo[] Echo = { new TopicInfo { Name = "Echo", Version = "1" } };
}
