/*
 * Contract that turns one event for a connection into destinations, the records that carry its
 * payload, in async and sync forms, and that builds one destination for a set of proxy
 * subscriptions.
 */
using System.Threading;
using System.Collections.Generic;

using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents;

internal interface IServerSentEventFactory
{
    IAsyncEnumerable<ServerSentEventDestination> CreateDestinationsAsync(ServerSentEventConnection connection, ServerSentEvent @event, CancellationToken cancellationToken);
    IEnumerable<ServerSentEventDestination> CreateDestinations(ServerSentEventConnection connection, ServerSentEvent @event);

    ServerSentEventDestination CreateProxySubscription(ServerSentEventConnection connection, ServerSentEventProxySubscription[] subscriptions);
}
