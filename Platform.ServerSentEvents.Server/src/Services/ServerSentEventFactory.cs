/*
 * Builds, for one connection and one event, the payload of each subscription whose selection name
 * IsLike the event name. Payloads come either from the optional materialize service or from a
 * per-event cache keyed by format, so every subscription with the same format shares one
 * serialization. A null payload means that subscription gets nothing. The async path awaits the
 * service's async serializer, while the sync path uses its sync one.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using Platform.DependencyInjection;
using Platform.Memory;
using Platform.ServerSentEvents.Models;
using Platform.Services;

namespace Platform.ServerSentEvents.Services;

/// <summary>
/// Turns an event into one destination per subscription of a connection whose selection names the
/// event. The data is serialized once per format and shared (the event's cache); an
/// IServerSentEventMaterializeService, when registered, serializes per subscription instead.
/// </summary>
[Singleton(typeof(IServerSentEventFactory))]
internal class ServerSentEventFactory : IServerSentEventFactory
{
    private readonly IServerSentEventSerializer Serializer;
    private readonly IServerSentEventMaterializeService MaterializeService;

    public ServerSentEventFactory(IServerSentEventSerializer serializer, IOptionalService<IServerSentEventMaterializeService> materializeService)
    {
        Serializer = serializer;
        MaterializeService = materializeService.Value;
    }

    /// <summary>
    /// Subscriptions without a selection or a selection name never match.
    /// </summary>
    private static IEnumerable<ServerSentEventServerSubscription> GetSubscriptions(ServerSentEventConnection connection, ServerSentEvent @event)
        => connection.Subscriptions.Where(s => s.Selection?.Name != null && s.Selection.Name.IsLike(@event.Name));

    private MemoryBuffer<byte> Serialize(ServerSentEventServerSubscription subscription, ServerSentEvent @event)
    {
        if (MaterializeService is not null)
        {
            return MaterializeService.Serialize(subscription, @event.Data, @event.Context);
        }
        var format = subscription.Selection.Format;
        // The lock ensures at most one serialization per format, even with concurrent callers.
        lock (@event.SerializerCache)
        {
            if (!@event.SerializerCache.TryGetValue(format.ToString(), out var data))
            {
                @event.SerializerCache[format.ToString()] = data = Serializer.Serialize(@event.Data, format);
            }
            return data;
        }
    }

    public IEnumerable<ServerSentEventDestination> CreateDestinations(ServerSentEventConnection connection, ServerSentEvent @event)
    {
        // ToArray copies the matches before yielding, so changes to connection.Subscriptions
        // during enumeration do not affect this pass.
        foreach (var subscription in GetSubscriptions(connection, @event).ToArray())
        {
            var data = Serialize(subscription, @event);
            // A null payload, which the materialize service can return, skips that subscription.
            if (data is not null)
            {
                yield return new ServerSentEventDestination(connection, subscription.Id, @event.Name, data);
            }
        }
    }

    public async IAsyncEnumerable<ServerSentEventDestination> CreateDestinationsAsync(ServerSentEventConnection connection, ServerSentEvent @event, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        foreach (var subscription in GetSubscriptions(connection, @event).ToArray())
        {
            var data = MaterializeService is not null
                ? await MaterializeService.SerializeAsync(subscription, @event.Data, @event.Context, cancellationToken)
                : Serialize(subscription, @event);
            if (data is not null)
            {
                yield return new ServerSentEventDestination(connection, subscription.Id, @event.Name, data);
            }
        }
    }

    /// <summary>
    /// Builds the SubscriptionInfo event: the proxy subscriptions, serialized flat, under the fixed
    /// id and name the client checks for.
    /// </summary>
    public ServerSentEventDestination CreateProxySubscription(ServerSentEventConnection connection, ServerSentEventProxySubscription[] subscriptions)
        => new ServerSentEventDestination(connection, ServerSentEventProxySubscription.EventId, ServerSentEventProxySubscription.EventName, Serializer.Serialize(subscriptions, ServerSentEventSubscriptionFormat.Flat));
}
