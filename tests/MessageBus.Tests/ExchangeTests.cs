/*
 * Connects two message-bus Nodes in one process over TCP or HTTP/WebSocket on a free local port:
 * one serves the Echo topic through EchoSlave and the other uses it through EchoMaster.
 * ConnectAsync sets each node's local topics and waits until each side sees the other hosting
 * Echo, so every test starts with routes in both directions. The tests cover requests handled in a
 * scope per message, commands, events, remote errors, missing routes, tag-filtered subscriptions
 * and reconnection. EchoVirtualTransport acts as a remote Echo host inside the process, answering
 * Upper requests and recording Note commands. SlowVirtualTransport builds on it to show that a
 * message in hand finishes before a disconnected transport leaves the bus.
 */
using System.Reactive.Linq;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.MessageBus.Virtual;

namespace MessageBus.Tests;

public class ExchangeTests
{
    /// <summary>
    /// Polls the condition every 50 ms and fails the test after 20 seconds, for effects that arrive
    /// asynchronously with nothing to await, such as delivered commands and events.
    /// </summary>
    private static async Task WaitUntilAsync(Func<bool> condition, string what)
    {
        var until = DateTime.UtcNow + TimeSpan.FromSeconds(20);
        while (!condition())
        {
            Assert.False(DateTime.UtcNow > until, "timed out waiting for " + what);
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// A serving node (slave of "Echo") and a using node (master of "Echo") connected over the
    /// given transport: server address, client address.
    /// </summary>
    private static async Task<(Node Server, EchoSlave Slave, Node Client, EchoMaster Master)> ConnectAsync(string listen, string connect)
    {
        // The server listens on the given address, and the client below reaches the same port
        // through a client named main.
        var server = new Node("server", ("MessageBus:Server:Addresses:0", listen));
        var slave = new EchoSlave(server.Bus);
        // The first argument lists the topics this node serves and the second those it uses, so
        // the server serves Echo and the client only uses it.
        server.Bus.SetLocalTopics(Topics.Echo, null);
        var client = new Node("client", ("MessageBus:Clients:main:Addresses:0:0", connect));
        var master = new EchoMaster(client.Bus);
        client.Bus.SetLocalTopics(null, Topics.Echo);

        // Both waits are needed: the client needs a route to send requests and commands, and the
        // server needs one back to send notifications.
        await client.WaitForHostAsync(server.Name, "Echo");
        await server.WaitForHostAsync(client.Name, "Echo");
        return (server, slave, client, master);
    }

    [Theory]
    [InlineData("tcp://127.0.0.1:{0}", "tcp://127.0.0.1:{0}")]
    [InlineData("http://127.0.0.1:{0}/", "ws://127.0.0.1:{0}/")]
    public async Task TwoNodes_Register_AnswerRequestsInAScopePerMessage_AndDeliverCommandsAndEvents(string listen, string connect)
    {
        var port = RunningProgram.FreePort();
        // Each theory row formats one port into both addresses, so TCP meets TCP, or the WebSocket
        // client reaches the HTTP listener on the same port.
        var (server, slave, client, master) = await ConnectAsync(string.Format(listen, port), string.Format(connect, port));
        await using var _ = server;
        await using var __ = client;
        // Scopes is static and shared, so it is emptied before this test's two requests are
        // counted.
        UpperHandler.Scopes.Clear();

        Assert.Equal("HELLO", await master.GetResponseAsync<string, string>("Upper", "hello", default));
        Assert.Equal("AGAIN", await master.GetResponseAsync<string, string>("Upper", "again", default));
        await master.SendCommandAsync("Note", "noted", default);
        await slave.SendNotificationAsync("Changed", "changed", default);

        // The two requests must have produced two scopes, one per message.
        Assert.Equal(2, UpperHandler.Scopes.Count);
        // The handler lists are filled on the bus's delivery path, so they are read under a lock
        // on the list.
        await WaitUntilAsync(() => { lock (slave.Handlers.Notes) return slave.Handlers.Notes.Contains("noted"); }, "the command");
        await WaitUntilAsync(() => { lock (master.Handlers.Events) return master.Handlers.Events.Contains("changed"); }, "the event");
        // The server's only transport names the client by the same full name the client Node
        // reports.
        Assert.Equal(client.Name, server.Bus.GetTransports().Single().HostFullName);
    }

    [Fact]
    public async Task Request_AFailingHandlerAnswersWithItsError_AndATopicNobodyServesTimesOut()
    {
        var port = RunningProgram.FreePort();
        var (server, _, client, master) = await ConnectAsync($"tcp://127.0.0.1:{port}", $"tcp://127.0.0.1:{port}");
        await using var _s = server;
        await using var _c = client;

        // The error of a Fail request comes back as MessageBusRemoteErrorException, carrying the
        // remote type name InvalidOperationException and the message "no way", rather than as that
        // exception itself.
        var error = await Assert.ThrowsAsync<MessageBusRemoteErrorException>(() => master.GetResponseAsync<string, string>("Fail", "way", default));
        Assert.Equal(nameof(InvalidOperationException), error.ErrorType);
        Assert.Equal("no way", error.Message);

        // Nothing serves topic Nobody, so the request fails with "No available transports" once
        // its 300 ms timeout passes, instead of hanging.
        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Bus.GetResponseAsync<string, string>(null, "Nobody", "Upper", "x", TimeSpan.FromMilliseconds(300), default));
        Assert.Equal("No available transports", missing.Message);
    }

    [Fact]
    public async Task Request_WithoutATimeout_WaitsForARouteOnlyAsLongAsTheServerTimeout()
    {
        // This node listens but connects to nothing, and Server:Timeout of 1s bounds how long a
        // request without its own timeout waits for a route. The outer 20-second WaitAsync only
        // catches a hang.
        await using var client = new Node("client", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{RunningProgram.FreePort()}"), ("MessageBus:Server:Timeout", "1s"));

        var missing = await Assert.ThrowsAsync<InvalidOperationException>(() => client.Bus.GetResponseAsync(null, "Nobody", "Upper", null, default).WaitAsync(TimeSpan.FromSeconds(20)));
        Assert.Equal("No available transports", missing.Message);
    }

    [Fact]
    public async Task Subscription_StreamsTheSlavesItemsFilteredByTag_UntilClosed()
    {
        var port = RunningProgram.FreePort();
        var (server, slave, client, master) = await ConnectAsync($"tcp://127.0.0.1:{port}", $"tcp://127.0.0.1:{port}");
        await using var _s = server;
        await using var _c = client;

        // The subscription uses tag "a", and LoadAsync returns the slave's initial item, after
        // which the client appears among the slave's subscribers.
        var subscription = new ItemSubscription(master, new MessageBusSubscriptionRequest("a"), master.Handlers.Items);
        var initial = await subscription.LoadAsync(default);
        var subscribers = slave.GetSubscriptions("Subscribe").Select(s => s.HostFullName).ToArray();
        await using var items = subscription.GetAsyncEnumerator();
        // Both items are sent straight to the subscribers. Because the first item received must be
        // "one", the b item is filtered out and tag A matches the filter "a", so the match ignores
        // case.
        await server.Bus.SendNotificationAsync(subscribers, "Echo", "Item", new Item { Text = "skipped", Tag = "b" }, default);
        await server.Bus.SendNotificationAsync(subscribers, "Echo", "Item", new Item { Text = "one", Tag = "A" }, default);
        Assert.True(await items.MoveNextAsync().AsTask().WaitAsync(TimeSpan.FromSeconds(20)));
        var first = items.Current;
        // Closing must also remove the subscription on the slave's side, which the last assertion
        // checks.
        await subscription.CloseAsync(default);

        Assert.Equal("initial", initial.Text);
        Assert.Equal(new[] { client.Name }, subscribers);
        Assert.Equal("one", first.Text);
        Assert.Empty(slave.GetSubscriptions("Subscribe"));
    }

    [Fact]
    public async Task Client_ReconnectsToANodeThatWentAwayAndCameBack()
    {
        var port = RunningProgram.FreePort();
        var (server, _, client, master) = await ConnectAsync($"tcp://127.0.0.1:{port}", $"tcp://127.0.0.1:{port}");
        await using var _c = client;

        // Only the server is disposed, and the client must notice the lost connection before a new
        // server takes the same port.
        await server.DisposeAsync();
        await WaitUntilAsync(() => client.Bus.GetTransports().Length == 0, "the lost connection");
        // The new server has the same name and port, so the client's unchanged address reaches it,
        // and the client's route to Echo comes back.
        await using var again = new Node("server", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{port}"));
        var slave = new EchoSlave(again.Bus);
        again.Bus.SetLocalTopics(Topics.Echo, null);
        await client.WaitForHostAsync(again.Name, "Echo");

        // The master made before the outage works with the new server without being rebuilt.
        Assert.Equal("BACK", await master.GetResponseAsync<string, string>("Upper", "back", default));
    }

    [Fact]
    public async Task VirtualTransport_CarriesTheExchangeToASimulatedHost()
    {
        // A node with neither listeners nor clients ends its work at once and is restarted in a loop;
        // a listener keeps it running.
        await using var client = new Node("client", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{RunningProgram.FreePort()}"));
        var master = new EchoMaster(client.Bus);
        client.Bus.SetLocalTopics(null, Topics.Echo);
        // The factory runs only when no existing transport passes the match test, and the
        // transport it returns must already be started on the bus with the node's token.
        var transport = (EchoVirtualTransport)((IMessageBusVirtual)client.Bus).GetOrCreateTransport(t => t is EchoVirtualTransport, () =>
        {
            var created = ActivatorUtilities.CreateInstance<EchoVirtualTransport>(client.Services);
            created.Start(client.Bus, client.Token);
            return created;
        });
        // This factory throws, so the call can only succeed by returning the transport made above,
        // which Assert.Same confirms.
        var reused = ((IMessageBusVirtual)client.Bus).GetOrCreateTransport(t => t is EchoVirtualTransport, () => throw new InvalidOperationException());
        // The transport reports Echo as served by host Virtual:remote through
        // GetVirtualHostSlaveTopics, which is what this wait sees.
        await client.WaitForHostAsync(EchoVirtualTransport.Remote, "Echo");

        Assert.Equal("VIRTUAL", await master.GetResponseAsync<string, string>("Upper", "virtual", default));
        await master.SendCommandAsync("Note", "noted", default);
        // The event enters the bus as if it were received from the remote host, and reaches the
        // master's event list.
        await transport.SendEventAsync("changed");

        Assert.Same(transport, reused);
        await WaitUntilAsync(() => transport.Notes.Contains("noted"), "the command");
        await WaitUntilAsync(() => { lock (master.Handlers.Events) return master.Handlers.Events.Contains("changed"); }, "the event");
    }

    [Fact]
    public async Task VirtualTransport_OnDisconnect_FinishesTheMessagesInHandBeforeLeavingTheBus()
    {
        await using var client = new Node("client", ("MessageBus:Server:Addresses:0", $"tcp://127.0.0.1:{RunningProgram.FreePort()}"));
        // It is started directly, without GetOrCreateTransport, because only this transport's
        // disconnect behaviour is under test.
        var transport = ActivatorUtilities.CreateInstance<SlowVirtualTransport>(client.Services);
        transport.Start(client.Bus, client.Token);
        await client.WaitForHostAsync(EchoVirtualTransport.Remote, "Echo");

        transport.SendSlow();
        await WaitUntilAsync(() => transport.Started, "the slow message");
        // The disconnect comes while the Slow message is mid-handling, and the transport may leave
        // the bus only after that half-second handler ends, so Finished must already be true.
        transport.Disconnect();
        await WaitUntilAsync(() => !client.Bus.GetTransports().Contains(transport), "the transport to leave");

        Assert.True(transport.Finished);
    }
}

/// <summary>
/// Takes half a second over each "Slow" event it receives.
/// </summary>
public class SlowVirtualTransport : EchoVirtualTransport
{
    /// <summary>
    /// The flags are volatile because they are set on the receive path and polled from the test's
    /// own thread.
    /// </summary>
    public volatile bool Started, Finished;

    public SlowVirtualTransport(IServiceProvider provider) : base(provider) { }

    public void SendSlow()
    {
        // An Echo Slow event, appearing to come from Remote, is handed to the receive path as an
        // incoming message.
        var message = Factory.CreateEvent(Remote, null, "Echo", "Slow", "slow");
        VirtualReceiveMessage(new IncomingMessage(this, ClockService.Now, message.Header, (object?)message.Content));
    }

    protected override async Task ReceiveMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
    {
        // Every other message goes through the base handling, so the transport still behaves as an
        // Echo host.
        if (!message.MessageHeader.Is("Echo", "Slow", MessageType.Event))
        {
            await base.ReceiveMessageAsync(message, cancellationToken);
            return;
        }
        Started = true;
        // Half a second gives the test time to call Disconnect while this message is still in
        // hand.
        await Task.Delay(500);
        Finished = true;
    }
}

/// <summary>
/// Simulates a remote host serving "Echo" inside the process.
/// </summary>
public class EchoVirtualTransport : MessageBusVirtualTransport
{
    /// <summary>
    /// This is the full host name of the simulated remote, and the tests wait for it just as they
    /// would for a node's name.
    /// </summary>
    public const string Remote = "Virtual:remote";
    public List<string> Notes { get; } = new();

    public EchoVirtualTransport(IServiceProvider provider) : base(provider) { }

    public override string Transport => "Virtual";
    /// <summary>
    /// No socket is involved, so both endpoints are null.
    /// </summary>
    public override System.Net.EndPoint? LocalEndPoint => null;
    public override System.Net.EndPoint? RemoteEndPoint => null;

    protected override TopicInfo[] GetVirtualHostSlaveTopics() => Topics.Echo;

    /// <summary>
    /// Starts the transport on the given bus, with Remote as the host name of the far end.
    /// </summary>
    public void Start(IMessageBus bus, CancellationToken token) => Start(bus, "virtual", Remote, null, token);

    public Task SendEventAsync(string text)
    {
        var message = Factory.CreateEvent(Remote, null, "Echo", "Changed", text);
        VirtualReceiveMessage(new IncomingMessage(this, ClockService.Now, message.Header, (object?)message.Content));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Receives what the bus sends toward the remote host as encoded content. Upper requests are
    /// answered at once through the receive path, Note commands are recorded, and anything else is
    /// ignored.
    /// </summary>
    protected override Task OnVirtualOutgoingMessageAsync(MessageHeader header, string content, CancellationToken cancellationToken)
    {
        if (header.Is("Echo", "Upper", MessageType.Request))
        {
            // For example, a request whose content decodes to hello is answered with HELLO as the
            // response to that request's header.
            var response = Factory.CreateResponse(Remote, header, Converter.DecodeContent<string>(content)!.ToUpperInvariant());
            VirtualReceiveMessage(new IncomingMessage(this, ClockService.Now, response.Header, (object?)response.Content));
        }
        else if (header.Is("Echo", "Note", MessageType.Command))
        {
            // The list is locked because the test polls Notes from another thread.
            lock (Notes) Notes.Add(Converter.DecodeContent<string>(content)!);
        }
        return Task.CompletedTask;
    }
}
