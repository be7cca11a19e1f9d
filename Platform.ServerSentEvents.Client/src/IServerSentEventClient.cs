using Platform.Events;
using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents;

/// <summary>
/// Subscribes to the event streams of server-sent event servers, one connection per destination.
/// </summary>
public interface IServerSentEventClient
{
    string? Name { get; }

    event AsyncEventHandler<IServerSentEventClientConnection[]>? ConnectionsChanged;

    IServerSentEventClientConnection[] GetConnections();

    Task<IAsyncDisposable> SubscribeAsync(ServerSentEventClientSubscription[] subscriptions, CancellationToken cancellationToken);

    IAsyncEnumerable<TEventData> ReadEventsAsync<TEventData>(ServerSentEventDestination destination, ServerSentEventSelection selection, CancellationToken cancellationToken)
        where TEventData : class;

    IAsyncEnumerable<TEventData> ReadEventsAsync<TEventData>(ServerSentEventDestination destination, ServerSentEventSelection selection, string? clientName, CancellationToken cancellationToken)
        where TEventData : class;

    Task UpdateSubscriptionAsync(ServerSentEventClientSubscription[]? removals, ServerSentEventClientSubscription[]? additions, CancellationToken cancellationToken);
}

/// <summary>
/// A connection to one destination: connected once the server has registered it, and the proxy
/// subscriptions the server last reported.
/// </summary>
public interface IServerSentEventClientConnection
{
    bool IsConnected { get; }

    ServerSentEventProxySubscription[] ProxySubscriptions { get; }
}

internal interface IServerSentEventConnection : IServerSentEventClientConnection
{
    Task UpdateSubscriptionsAsync(ServerSentEventActiveSubscription[] subscriptions, CancellationToken cancellationToken);

    Task CloseConnectionAsync();
}

internal interface IServerSentEventConnectionFactory
{
    IServerSentEventConnection CreateConnection(Services.ServerSentEventClient client, ServerSentEventDestination destination, ServerSentEventActiveSubscription[] subscriptions);
}
