/*
 * Keeps one long-lived HTTP event stream open per destination. The factory fills unset destination
 * settings from the current client options, and the connection's constructor starts a background
 * loop at once. Each pass of the loop opens a GET with a fresh connection id and parses the stream
 * line by line into events, handing each to the matching subscription. The SubscriptionInfo event
 * marks the connection as connected, fills ProxySubscriptions and triggers a POST when the
 * subscriptions changed in the meantime. Subscriptions and SentSubscriptions are compared by
 * reference to tell whether the server's set is stale. CloseConnectionAsync cancels the loop,
 * waits for it and then disposes the HTTP client.
 */
namespace Platform.ServerSentEvents.Services;

using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using Platform.Memory;
using Platform.ServerSentEvents.Models;
using Platform.ServerSentEvents.Options;
using Platform.Uri;

/// <summary>
/// Creates the HTTP event-stream connection of a destination, with the client options as defaults.
/// </summary>
[Singleton(typeof(IServerSentEventConnectionFactory))]
internal class ServerSentEventConnectionFactory : IServerSentEventConnectionFactory
{
    private readonly IServerSentEventSerializer Serializer;
    private readonly IMemoryPool<char> MemoryPool;
    private readonly ILoggerFactory LoggerFactory;
    private readonly Microsoft.Extensions.Options.IOptionsMonitor<ServerSentEventClientOptions> OptionsMonitor;

    public ServerSentEventConnectionFactory(IServerSentEventSerializer serializer, IMemoryPool<char> memoryPool, ILoggerFactory loggerFactory, Microsoft.Extensions.Options.IOptionsMonitor<ServerSentEventClientOptions> optionsMonitor)
    {
        Serializer = serializer;
        MemoryPool = memoryPool;
        LoggerFactory = loggerFactory;
        OptionsMonitor = optionsMonitor;
    }

    /// <summary>
    /// Reads OptionsMonitor.CurrentValue on each call, so an options change only affects
    /// connections created afterwards.
    /// </summary>
    public IServerSentEventConnection CreateConnection(ServerSentEventClient client, ServerSentEventDestination destination, ServerSentEventActiveSubscription[] subscriptions)
        => new ServerSentEventClientConnection(client, destination.GetDefaultsFromOptions(OptionsMonitor.CurrentValue), subscriptions, Serializer, MemoryPool, LoggerFactory.CreateLogger<ServerSentEventClientConnection>());
}

/// <summary>
/// GET {Url}/{connection id}?{subscription id}={selection name};filter=..;expand=..;format=..;client=a,b
/// opens the stream; the server's first "SubscriptionInfo" event tells that it has registered the
/// connection, after which changed subscriptions are POSTed to {Url}/{connection id}. A stream that
/// ends or fails is opened again (with a new connection id) after the reconnect delay.
/// </summary>
internal class ServerSentEventClientConnection : IServerSentEventConnection
{
    private readonly ServerSentEventClient Client;
    private readonly ServerSentEventDestination Destination;
    private readonly IServerSentEventSerializer Serializer;
    private readonly IMemoryPool<char> MemoryPool;
    private readonly ILogger Logger;
    private readonly HttpClient HttpClient;
    /// <summary>
    /// Cancelled only by CloseConnectionAsync; it stops the run loop, the current read and the
    /// reconnect delay.
    /// </summary>
    private readonly CancellationTokenSource Closing = new();
    private readonly Task Running;
    /// <summary>
    /// Replaced as a whole array by UpdateSubscriptionsAsync, so comparing its reference with
    /// SentSubscriptions tells whether the server has the latest set.
    /// </summary>
    private ServerSentEventActiveSubscription[] Subscriptions;
    /// <summary>
    /// The array the server last received, either in the GET URL or in a POST body; it stays null
    /// until the first request succeeds.
    /// </summary>
    private ServerSentEventActiveSubscription[]? SentSubscriptions;
    /// <summary>
    /// Renewed on every attempt in ListenAsync; POSTs use the current value, so they address the
    /// stream that is open.
    /// </summary>
    private string ConnectionId = string.Empty;

    public ServerSentEventClientConnection(ServerSentEventClient client, ServerSentEventDestination destination, ServerSentEventActiveSubscription[] subscriptions, IServerSentEventSerializer serializer, IMemoryPool<char> memoryPool, ILogger logger)
    {
        Client = client;
        Destination = destination;
        Subscriptions = subscriptions;
        Serializer = serializer;
        MemoryPool = memoryPool;
        Logger = logger;
        // The timeout is infinite because the response body stays open for the stream's whole
        // lifetime; noticing a dead server is left to the keep-alive setting.
        HttpClient = new HttpClient(CreateHandler()) { Timeout = Timeout.InfiniteTimeSpan };
        if (destination.Username is not null)
        {
            // Basic credentials are "user:password" in UTF-8, Base64-encoded. As a default header
            // they go with the GET and with every POST. A null Password gives "user:".
            HttpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{destination.Username}:{destination.Password}")));
        }
        // Started last, so every field, HttpClient included, is assigned before the loop reads it.
        Running = Task.Run(RunAsync);
    }

    /// <summary>
    /// True from the SubscriptionInfo event until the stream ends; false while connecting or
    /// waiting to reconnect.
    /// </summary>
    public bool IsConnected { get; private set; }

    public ServerSentEventProxySubscription[] ProxySubscriptions { get; private set; } = Array.Empty<ServerSentEventProxySubscription>();

    private SocketsHttpHandler CreateHandler()
    {
        var handler = new SocketsHttpHandler();
        // Unknown and Sse leave the handler unchanged; Sse is enforced by the read timeout in
        // ListenAsync.
        switch (Destination.GetKeepAliveMethod())
        {
            case KeepAliveMethod.Http:
                handler.KeepAlivePingDelay = Destination.GetHttpKeepAlivePingDelay();
                handler.KeepAlivePingTimeout = Destination.GetHttpKeepAlivePingTimeout();
                handler.KeepAlivePingPolicy = Destination.GetHttpKeepAlivePingPolicy();
                break;
            case KeepAliveMethod.Tcp:
                // Replaces the default connect with a socket that has TCP keep-alive on, so the
                // operating system probes an idle connection and fails it when the probes go
                // unanswered.
                handler.ConnectCallback = async (context, cancellationToken) =>
                {
                    var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
                    // These options take whole seconds; the cast truncates, so 1.9 s becomes 1.
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, (int)Destination.GetTcpKeepAlivePingDelay().TotalSeconds);
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, (int)Destination.GetTcpKeepAlivePingTimeout().TotalSeconds);
                    socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, Destination.GetTcpKeepAliveRetryCount());
                    await socket.ConnectAsync(context.DnsEndPoint, cancellationToken);
                    // The true argument makes the stream own the socket, so disposing the stream
                    // closes the socket.
                    return new NetworkStream(socket, true);
                };
                break;
        }
        return handler;
    }

    private async Task RunAsync()
    {
        while (!Closing.IsCancellationRequested)
        {
            try
            {
                await ListenAsync(Closing.Token);
            }
            catch (Exception exception) when (!Closing.IsCancellationRequested)
            {
                // Only failures that happen while not closing are logged; the bare catch below
                // swallows the cancellation caused by CloseConnectionAsync.
                Logger.Warning(exception, $"SSE Client Connection to {Destination.Url} lost: {exception.Message}");
            }
            catch
            {
            }

            // Notifies only on a real transition, so a failed attempt that never received
            // SubscriptionInfo raises no change.
            if (IsConnected)
            {
                IsConnected = false;
                await NotifyAsync();
            }
            // SuppressThrowing lets cancellation end the delay without an exception; the while
            // condition then stops the loop.
            await Task.Delay(Destination.GetReconnectDelay(), Closing.Token).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        }
    }

    private async Task NotifyAsync()
    {
        try
        {
            // Passes CancellationToken.None, so the handler is not cancelled by Closing.
            await Client.OnConnectionChangedAsync(this, CancellationToken.None);
        }
        catch (Exception exception)
        {
            // Handler errors are logged and dropped, so they cannot end the loop or the read.
            Logger.Warning(exception, "SSE Client Error in connection change handler");
        }
    }

    private string CreateUrl(ServerSentEventActiveSubscription[] subscriptions)
    {
        NetUri uri = Destination.Url.TrimEnd('/') + "/" + ConnectionId;
        foreach (var subscription in subscriptions)
        {
            var parameter = new NetUriQueryParameter(subscription.Id, subscription.Selection.Name);
            // A non-null filter is sent even when it is empty, whereas an empty expand is left
            // out.
            if (subscription.Selection.Filter is not null) parameter.Parameters["filter"] = subscription.Selection.Filter;
            if (!String.IsNullOrEmpty(subscription.Selection.Expand)) parameter.Parameters["expand"] = subscription.Selection.Expand;
            parameter.Parameters["format"] = subscription.Selection.Format.ToString();
            var clients = subscription.Clients;
            // For example, clients ["a","b"] give "a,b"; the parameter is left out when there are
            // no clients.
            if (clients.Length > 0) parameter.Parameters["client"] = String.Join(",", clients);
            uri.Query.Add(parameter);
        }
        if (Destination.GetKeepAliveMethod() == KeepAliveMethod.Sse)
        {
            // "c" is the constant TimeSpan format, so 30 seconds becomes "00:00:30".
            uri.Query["$keepalive"] = Destination.GetSseKeepAliveDuration().ToString("c");
        }
        return uri.ToString();
    }

    private async Task ListenAsync(CancellationToken cancellationToken)
    {
        // A snapshot, so SentSubscriptions records exactly what went into the URL even if
        // UpdateSubscriptionsAsync swaps the field meanwhile.
        var subscriptions = Subscriptions;
        ConnectionId = Guid.NewGuid().ToString("N");
        using var request = new HttpRequestMessage(HttpMethod.Get, CreateUrl(subscriptions));
        request.Headers.Accept.ParseAdd("text/event-stream");
        // ResponseHeadersRead returns as soon as the headers arrive, so the body can be read as a
        // stream.
        using var response = await HttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        response.EnsureSuccessStatusCode();
        // Set only after a success status, so a rejected attempt keeps the earlier value.
        SentSubscriptions = subscriptions;
        Logger.Information($"SSE Client Connected to {Destination.Url} as {ConnectionId}");

        using var reader = new StreamReader(await response.Content.ReadAsStreamAsync(cancellationToken), Encoding.UTF8);
        // With the SSE keep-alive the server writes at least every half duration; silence for a
        // whole duration counts as a dropped connection.
        var silence = Destination.GetKeepAliveMethod() == KeepAliveMethod.Sse ? Destination.GetSseKeepAliveDuration() : Timeout.InfiniteTimeSpan;
        string? id = null, name = null;
        StringBuilder? data = null;
        while (true)
        {
            // WaitAsync throws a TimeoutException after a silence of the given length; with an
            // infinite span it waits only for the line or for cancellation.
            var line = await reader.ReadLineAsync(cancellationToken).AsTask().WaitAsync(silence, cancellationToken);
            // Null means the server closed the stream; returning lets RunAsync reconnect.
            if (line is null)
            {
                return;
            }
            // A blank line ends an event. The event is dispatched only if it had a data line, and
            // the fields reset in both cases.
            if (line.Length == 0)
            {
                if (data is not null)
                {
                    await DispatchAsync(id, name, data.ToString(), cancellationToken);
                }
                id = name = null;
                data = null;
                continue;
            }
            // Comment lines are skipped, but reading one still counts as activity for the silence
            // timeout.
            if (line[0] == ':')
            {
                continue;
            }
            // For example, "data: x" gives field "data" and value "x". Only one leading space is
            // removed, and a line without a colon is a field with an empty value.
            var colon = line.IndexOf(':');
            var field = colon < 0 ? line : line.Substring(0, colon);
            var value = colon < 0 ? string.Empty : line.Substring(colon + 1);
            if (value.StartsWith(' ')) value = value.Substring(1);
            switch (field)
            {
                case "id": id = value; break;
                case "event": name = value; break;
                // Data lines join with newlines: "data: a" followed by "data: b" yields "a\nb".
                // Other fields, retry among them, are ignored.
                case "data": data = data is null ? new StringBuilder(value) : data.Append('\n').Append(value); break;
            }
        }
    }

    private async Task DispatchAsync(string? id, string? name, string data, CancellationToken cancellationToken)
    {
        // The comparison with true makes a null setting count as off.
        if (Destination.LogEventBody == true)
        {
            Logger.Trace($"SSE Client Received {name} for {id}", data);
        }
        // The SubscriptionInfo event is recognized by its fixed id and name; it is never passed to
        // a subscription.
        if (id == ServerSentEventProxySubscription.EventId && name == ServerSentEventProxySubscription.EventName)
        {
            ProxySubscriptions = (ServerSentEventProxySubscription[])Serializer.Deserialize(data, typeof(ServerSentEventProxySubscription[]), ServerSentEventSubscriptionFormat.Flat);
            IsConnected = true;
            // Subscriptions that changed after the GET was built are POSTed before the connected
            // notice goes out.
            if (SentSubscriptions != Subscriptions)
            {
                await PostSubscriptionsAsync(cancellationToken);
            }
            await NotifyAsync();
            return;
        }

        // An event whose id matches no current subscription is dropped silently.
        var subscription = Subscriptions.FirstOrDefault(s => s.Id == id);
        if (subscription is null)
        {
            return;
        }
        try
        {
            if (subscription.EventDataType is null)
            {
                // Proxy subscriptions take the event's text as it came.
                using var buffer = new MemoryBuffer<char>(MemoryPool, data.AsSpan());
                // The buffer is disposed as soon as the handler's task completes, so a handler
                // must copy anything it keeps.
                await subscription.InvokeAsync(buffer, cancellationToken);
            }
            else
            {
                await subscription.InvokeAsync(Serializer.Deserialize(data, subscription.EventDataType, subscription.Selection.Format), cancellationToken);
            }
        }
        catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Failures of the handler or of deserializing are logged and reading continues; during
            // close they propagate.
            Logger.Warning(exception, $"SSE Client Error handling {name} for {id}");
        }
    }

    private async Task PostSubscriptionsAsync(CancellationToken cancellationToken)
    {
        // A snapshot, so SentSubscriptions matches the body that was sent even if the field is
        // replaced during the POST.
        var subscriptions = Subscriptions;
        var body = subscriptions.Select(s => new ServerSentEventSubscription(s.Id, s.Clients, s.Selection)).ToArray();
        using var response = await HttpClient.PostAsync(Destination.Url.TrimEnd('/') + "/" + ConnectionId, JsonContent.Create(body), cancellationToken);
        response.EnsureSuccessStatusCode();
        // A failed POST throws before this line. Called from DispatchAsync, that failure ends the
        // stream and leads to a reconnect; called from UpdateSubscriptionsAsync, it reaches the
        // caller.
        SentSubscriptions = subscriptions;
    }

    public async Task UpdateSubscriptionsAsync(ServerSentEventActiveSubscription[] subscriptions, CancellationToken cancellationToken)
    {
        // Stored first, so a GET not yet confirmed is caught up when SubscriptionInfo arrives, and
        // the next GET carries the new set.
        Subscriptions = subscriptions;
        if (IsConnected)
        {
            await PostSubscriptionsAsync(cancellationToken);
        }
    }

    public async Task CloseConnectionAsync()
    {
        // Cancelling first ends the read and any reconnect delay; awaiting Running lets the loop
        // finish before the HttpClient it uses is disposed.
        Closing.Cancel();
        await Running.ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
        HttpClient.Dispose();
    }
}
