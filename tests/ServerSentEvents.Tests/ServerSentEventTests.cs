/*
 * Runs the server-sent-event client and server of the shared running program against its own
 * events endpoint. Subscriptions write each event as "name:text" into a channel.
 * ProgramFixture.SendUntilReceivedAsync keeps resending until the expected item shows up, because
 * a subscription reaches the server a little after the call that makes it. The tests also send raw
 * HTTP requests to the middleware, read a quiet stream directly, and start a second program that
 * acts as a proxy in front of the first one.
 */
using System.Net;
using System.Text;
using System.Threading.Channels;
using Microsoft.Extensions.DependencyInjection;
using Platform.ServerSentEvents;
using Platform.ServerSentEvents.Models;

namespace ServerSentEvents.Tests;

public class TestEvent
{
    public string? Text { get; set; }
}

[Collection("Program")]
public class ServerSentEventTests(ProgramFixture program)
{
    private IServerSentEventClient Client => program.Services.GetRequiredService<IServerSentEventClient>();
    private IServerSentEventServer Server => program.Services.GetRequiredService<IServerSentEventServer>();

    /// <summary>
    /// Only the name changes between tests. The two nulls are passed as they stand, and every
    /// selection here uses the flat format.
    /// </summary>
    private static ServerSentEventSelection Selection(string name) => new(name, null, null, ServerSentEventSubscriptionFormat.Flat);

    /// <summary>
    /// Each event is tagged with its selection name, so one channel can collect several
    /// subscriptions and every item shows where it came from.
    /// </summary>
    private static ServerSentEventClientSubscription Subscription(string url, string name, Channel<string> received)
        => ServerSentEventClientSubscription.Create<TestEvent>(new ServerSentEventDestination(url), Selection(name), e => received.Writer.TryWrite($"{name}:{e.Text}"));

    [Fact]
    public async Task Subscribed_client_receives_what_the_server_sends_and_a_changed_subscription_changes_what_arrives()
    {
        var received = Channel.CreateUnbounded<string>();
        var seen = new List<string>();
        var first = Subscription(program.Events, "First", received);
        var second = Subscription(program.Events, "Second", received);

        // Only the first subscription is opened here. The second one is used later, when the
        // update swaps it in.
        await Client.SubscribeAsync([first], default);
        await ProgramFixture.SendUntilReceivedAsync(() => Server.SendEventAsync(new TestEvent { Text = "1" }, "First", default), received, "First:1", seen);
        // Once an event has arrived, the client has exactly one connection, and the server names
        // its only client after this machine.
        Assert.True(Client.GetConnections().Single().IsConnected);
        Assert.Equal([Environment.MachineName], Server.GetConnectedClients());

        // This swaps first for second on the open connection, so from now on only Second events
        // should be delivered.
        await Client.UpdateSubscriptionAsync([first], [second], default);
        await ProgramFixture.SendUntilReceivedAsync(() => Server.SendEventAsync(new TestEvent { Text = "2" }, "Second", default), received, "Second:2", seen);
        // "First:3" is sent after the swap and must never arrive. The check runs only after
        // "Second:4", which is sent later, has come through.
        await Server.SendEventAsync(new TestEvent { Text = "3" }, "First", default);
        // The synchronous send is used here, so the empty send function below only waits for its
        // item.
        Server.SendEvent(new TestEvent { Text = "4" }, "Second");
        await ProgramFixture.SendUntilReceivedAsync(() => Task.CompletedTask, received, "Second:4", seen);

        Assert.DoesNotContain("First:3", seen);
        // A null replacement removes the last subscription, and the client is expected to close
        // its connection along with it.
        await Client.UpdateSubscriptionAsync([second], null, default);
        Assert.Empty(Client.GetConnections());
    }

    /// <summary>
    /// Each row gives a method, a path appended to the events URL, an optional JSON body and the
    /// expected status. PUT and DELETE are refused. A POST with no body or a cut-off body is a bad
    /// request. A POST to an unknown path still gets OK. A GET opens an event stream.
    /// </summary>
    [Theory]
    [InlineData("PUT", "", null, HttpStatusCode.MethodNotAllowed)]
    [InlineData("DELETE", "/c1", null, HttpStatusCode.MethodNotAllowed)]
    [InlineData("POST", "/c1", null, HttpStatusCode.BadRequest)]
    [InlineData("POST", "/c1", "[{\"id\":\"s1\"", HttpStatusCode.BadRequest)]
    [InlineData("POST", "/unknown", "[{\"id\":\"s1\"}]", HttpStatusCode.OK)]
    [InlineData("GET", "?s1", null, HttpStatusCode.OK)]
    public async Task Requests_are_answered_as_the_middleware_answers_them(string method, string path, string? json, HttpStatusCode expected)
    {
        using var client = new HttpClient();
        using var request = new HttpRequestMessage(new HttpMethod(method), program.Events + path);
        if (json != null)
            request.Content = new StringContent(json, Encoding.UTF8, "application/json");
        // ResponseHeadersRead returns once the headers arrive, so the GET row does not wait for a
        // stream that never ends.
        using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);

        Assert.Equal(expected, response.StatusCode);
        if (method == "GET")
            Assert.Equal("text/event-stream", response.Content.Headers.ContentType?.MediaType);
    }

    [Fact]
    public async Task Quiet_stream_gets_keep_alive_lines()
    {
        using var client = new HttpClient();
        // $keepalive is given as a TimeSpan of 0.2 seconds, so the blank keep-alive lines follow
        // quickly on a stream that gets no events.
        using var stream = await client.GetStreamAsync(program.Events + "?k=Quiet&$keepalive=00:00:00.2");
        using var reader = new StreamReader(stream);
        // The 20-second token bounds the read loop, so a missing keep-alive fails the test instead
        // of hanging it.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var lines = new List<string?>();
        // The proxy-subscription event ends with one blank line; a keep-alive adds another.
        while (lines.Count < 2 || lines[^1] != "" || lines[^2] != "")
            lines.Add(await reader.ReadLineAsync(timeout.Token));
        Assert.Contains("event: SubscriptionInfo", lines);
    }

    [Fact]
    public async Task Proxy_subscriptions_set_on_the_server_reach_connected_clients()
    {
        var received = Channel.CreateUnbounded<string>();
        var subscription = Subscription(program.Events, "Servers", received);
        await Client.SubscribeAsync([subscription], default);
        await ProgramFixture.SendUntilReceivedAsync(() => Server.SendEventAsync(new TestEvent { Text = "1" }, "Servers", default), received, "Servers:1", []);

        // The three entries share names and servers. The client is expected to report c, a and b,
        // each exactly once and in that order.
        Server.SetProxySubscriptions([new("Servers", ["b", "a"]), new("Servers", ["a"]), new("Other", ["c"])]);
        var until = DateTime.UtcNow.AddSeconds(30);
        // Proxy subscriptions reach the client asynchronously, so the test polls every 50 ms for
        // up to 30 seconds.
        while (Client.GetConnectedServers().Length < 3)
        {
            Assert.True(DateTime.UtcNow < until, "no proxy subscriptions arrived");
            await Task.Delay(50);
        }
        Assert.Equal(["c", "a", "b"], Client.GetConnectedServers());

        // This clears the proxy subscriptions on the shared server before the subscription is
        // removed, so the other tests in this collection start without them.
        Server.SetProxySubscriptions([]);
        await Client.UpdateSubscriptionAsync([subscription], null, default);
    }

    [Fact]
    public async Task Dropped_connection_reconnects_and_events_arrive_again()
    {
        var received = Channel.CreateUnbounded<string>();
        var seen = new List<string>();
        using var stop = new CancellationTokenSource();
        var reading = Task.Run(async () =>
        {
            // ReadEventsAsync keeps yielding events until stop is cancelled. The reconnect delay
            // is passed as the string "100".
            await foreach (var e in Client.ReadEventsAsync<TestEvent>(new ServerSentEventDestination(program.Events, ReconnectDelay: "100"), Selection("Again"), stop.Token))
                received.Writer.TryWrite($"Again:{e.Text}");
        });

        await ProgramFixture.SendUntilReceivedAsync(() => Server.SendEventAsync(new TestEvent { Text = "1" }, "Again", default), received, "Again:1", seen);
        // The server-side connection that carries the Again selection is aborted, which forces the
        // client to connect again.
        var dropped = Server.GetConnections().Single(c => c.GetSubscriptions().Any(s => s.Selection.Name == "Again"));
        dropped.HttpContext.Abort();

        await ProgramFixture.SendUntilReceivedAsync(() => Server.SendEventAsync(new TestEvent { Text = "2" }, "Again", default), received, "Again:2", seen);
        var connection = Server.GetConnections().Single(c => c.GetSubscriptions().Any(s => s.Selection.Name == "Again"));
        // A different connection id shows that the second event came over a new connection, not
        // the aborted one.
        Assert.NotEqual(dropped.ConnectionId, connection.ConnectionId);

        stop.Cancel();
        // ContinueWith swallows whatever the cancelled reading task ends with, so stopping it does
        // not fail the test.
        await reading.ContinueWith(_ => { });
    }

    [Fact]
    public async Task Client_through_the_proxy_receives_events_from_the_upstream_server()
    {
        // This starts a second program that listens on the same path and forwards to this
        // fixture's events URL.
        using var proxy = RunningProgram.Start(new Dictionary<string, string>
        {
            ["Events__ProxyListenPath"] = "/api/v1/events",
            ["Events__ProxyTargetUrl"] = program.Events,
        });
        var proxyUrl = proxy.Url;
        // The test waits for the proxy's listening message before subscribing through it.
        await proxy.WaitForAsync("Now listening on");
        var received = Channel.CreateUnbounded<string>();
        var seen = new List<string>();
        var subscription = Subscription(proxyUrl + "/api/v1/events", "Proxied", received);

        await Client.SubscribeAsync([subscription], default);
        await ProgramFixture.SendUntilReceivedAsync(() => Server.SendEventAsync(new TestEvent { Text = "up" }, "Proxied", default), received, "Proxied:up", seen);

        // The client leaves: the proxy unregisters its connection and drops the upstream one.
        await Client.UpdateSubscriptionAsync([subscription], null, default);
        var until = DateTime.UtcNow.AddSeconds(30);
        // The server polls every 100 ms until no upstream connection carries the Proxied selection
        // any more.
        while (Server.GetConnections().Any(c => c.GetSubscriptions().Any(s => s.Selection.Name == "Proxied")))
        {
            Assert.True(DateTime.UtcNow < until, "the upstream connection stays");
            await Task.Delay(100);
        }
    }
}
