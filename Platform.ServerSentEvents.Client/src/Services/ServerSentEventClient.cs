/*
 * Tracks active server-sent event subscriptions and keeps one connection per destination in step
 * with them. Every add or remove goes through UpdateSubscriptionAsync under an async lock. It
 * merges each request into the entry with the same event type, destination and selection. It then
 * creates, updates or closes that destination's connection so it matches the entries that still
 * have callbacks. SubscribeAsync returns a handle whose disposal removes the same subscriptions,
 * and ReadEventsAsync turns one subscription's callback into an async stream that removes itself
 * when it ends.
 */
namespace Platform.ServerSentEvents.Services;

using System.Runtime.CompilerServices;
using System.Text;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Events;
using Platform.Logging;
using Platform.ServerSentEvents.Options;
using Platform.ServerSentEvents.Models;
using Platform.Tasks;

[Singleton(typeof(IServerSentEventClient))]
internal class ServerSentEventClient : IServerSentEventClient
{
    public event AsyncEventHandler<IServerSentEventClientConnection[]>? ConnectionsChanged;

    private readonly ILogger Logger;
    private readonly IServerSentEventConnectionFactory ConnectionFactory;
    private readonly IOptionsMonitor<ServerSentEventClientOptions> OptionsMonitor;

    /// <summary>
    /// Keyed by event type, destination and selection, so requests that share all three are merged
    /// into one entry with a callback count. An entry is dropped once its count reaches zero. It is
    /// touched only inside UpdateSubscriptionAsync while Monitor is held.
    /// </summary>
    private readonly Dictionary<SubscriptionKey, ServerSentEventActiveSubscription> EventSubscriptions = new ();
    /// <summary>
    /// Holds at most one connection per destination. Writes and the GetConnections snapshot lock on
    /// the dictionary itself, because GetConnections can be called without holding Monitor.
    /// </summary>
    private readonly Dictionary<ServerSentEventDestination, IServerSentEventConnection> EventConnections = new ();
    /// <summary>
    /// Serializes whole updates, so merging subscriptions and changing the matching connections
    /// happen as one step, even across the awaits on connection calls.
    /// </summary>
    private readonly AsyncMonitor Monitor = new AsyncMonitor();

    public ServerSentEventClient(ILogger<ServerSentEventClient> logger, IServerSentEventConnectionFactory connectionFactory, IOptionsMonitor<ServerSentEventClientOptions> optionsMonitor)
    {
        Logger = logger;
        ConnectionFactory = connectionFactory;
        OptionsMonitor = optionsMonitor;
    }

    /// <summary>
    /// Read from the current options on each access, so a configuration change shows up without
    /// rebuilding the client.
    /// </summary>
    public string? Name => OptionsMonitor.CurrentValue.GetClientName();

    protected virtual async Task OnConnectionsChangedAsync(IServerSentEventClientConnection[] connections, CancellationToken cancellationToken)
    {
        // With no handlers attached this completes at once; otherwise it awaits the handlers with
        // the given token.
        await (ConnectionsChanged?.InvokeAsync(this, connections, cancellationToken) ?? Task.CompletedTask);
    }

    public IServerSentEventClientConnection[] GetConnections()
    {
        lock (EventConnections)
        {
            // Copies the values into a new array so callers can enumerate it while later updates
            // change the dictionary.
            return EventConnections.Values.ToArray();
        }
    }

    internal async Task OnConnectionChangedAsync(IServerSentEventConnection connection, CancellationToken cancellationToken)
    {
        // The changed connection itself is not passed on; handlers get a fresh snapshot of all
        // connections instead.
        await OnConnectionsChangedAsync(GetConnections(), cancellationToken);
    }

    public async Task<IAsyncDisposable> SubscribeAsync(ServerSentEventClientSubscription[] subscriptions, CancellationToken cancellationToken)
    {
        // The subscriptions are registered before the handle exists, so a failed update returns no
        // handle and leaves nothing to dispose.
        await UpdateSubscriptionAsync(null, subscriptions, cancellationToken);
        return new Subscriptions(this, subscriptions);
    }

    public IAsyncEnumerable<TEventData> ReadEventsAsync<TEventData>(ServerSentEventDestination destination, ServerSentEventSelection selection, CancellationToken cancellationToken)
        where TEventData : class
    {
        return ReadEventsAsync<TEventData>(destination, selection, null, cancellationToken);
    }

    public async IAsyncEnumerable<TEventData> ReadEventsAsync<TEventData>(ServerSentEventDestination destination, ServerSentEventSelection selection, string? clientName, [EnumeratorCancellation] CancellationToken cancellationToken)
        where TEventData : class
    {
        EventHandler<TEventData>? handler = null;
        // The callback forwards to the local handler delegate; data that arrives while no handler
        // is attached goes nowhere, because handler?.Invoke does nothing on null.
        var subscription = ServerSentEventClientSubscription.Create<TEventData>(destination, selection, data => handler?.Invoke(this, data), clientName);
        await UpdateSubscriptionAsync(null, new[] { subscription}, cancellationToken);

        try
        {
            // The add and remove lambdas attach the stream's own handler to that local delegate,
            // which links the subscription callback to the items yielded here.
            await foreach (var result in SyncEvent.ToAsyncEnumerable<TEventData>(h => handler += h, h => handler -= h, cancellationToken))
            {
                yield return result;
            }
        }
        finally
        {
            // This runs when the enumeration ends, is disposed or is cancelled, and removes the
            // same subscription instance that was added; the removal itself is not cancelled.
            await UpdateSubscriptionAsync(new[] { subscription }, null, default);
        }
    }

    /// <summary>
    /// Formats the callback count for the log, for example 3 becomes "3x".
    /// </summary>
    private string CallbackCount(ServerSentEventClientSubscription info) => $"{info.CallbackCount}x";

    private string CallbackCount(ServerSentEventActiveSubscription info) => $"{info.CallbackCount}x";

    public async Task UpdateSubscriptionAsync(ServerSentEventClientSubscription[]? removals, ServerSentEventClientSubscription[]? additions, CancellationToken cancellationToken)
    {
        using var _ = await Monitor.LockAsync(cancellationToken);
        {
            Logger.Trace("SSE Client Update Subscriptions Start");

            // Collects Before, Add, Remove, Changed and After lines into a single debug entry, so
            // one update can be read as a whole.
            var sb = new StringBuilder();
            foreach (var kvp in EventSubscriptions)
            {
                sb.AppendLine($"Before  {kvp.Value.EventDataType?.Name} {kvp.Value.Selection} [{kvp.Value.Clients.ToString(",")}] on {kvp.Value.Destination.Url} {CallbackCount(kvp.Value)}");
            }
            foreach (var add in additions ?? Array.Empty<ServerSentEventClientSubscription>())
            {
                sb.AppendLine($"Add     {add.EventDataType?.Name} {add.Selection} [{add.Clients?.ToString(",")}] on {add.Destination.Url} {CallbackCount(add)}");
            }
            foreach (var remove in removals ?? Array.Empty<ServerSentEventClientSubscription>())
            {
                sb.AppendLine($"Remove  {remove.EventDataType?.Name} {remove.Selection} [{remove.Clients?.ToString(",")}] on {remove.Destination.Url} {CallbackCount(remove)}");
            }

            // Select is lazy; ToArray makes AddSubscription and RemoveSubscription run exactly
            // once here, otherwise the logging loop and the grouping below would each run them
            // again. Additions run before removals, and a removal with no matching entry throws
            // after the additions are already applied.
            var changes = (additions?.Select(a => AddSubscription(a)) ?? Array.Empty<ServerSentEventActiveSubscription>())
                .Concat(removals?.Select(a => RemoveSubscription(a)) ?? Array.Empty<ServerSentEventActiveSubscription>())
                .ToArray();
            foreach (var collection in changes)
            {
                sb.AppendLine($"Changed {collection.Id} {collection.EventDataType?.Name} {collection.Selection} [{collection.Clients?.ToString(",")}] on {collection.Destination.Url} {CallbackCount(collection)}");
            }

            foreach (var collection in EventSubscriptions.Values)
            {
                sb.AppendLine($"After   {collection.Id} {collection.EventDataType?.Name} {collection.Selection} [{collection.Clients?.ToString(",")}] on {collection.Destination.Url} {CallbackCount(collection)}");
            }
            Logger.Debug("SSE Client Update Subscriptions", sb.ToString());


            // target destinations with resources
            foreach (var destinationSubscriptions in changes
                .GroupBy(c => c.Destination))
            {
                // Only entries with callbacks count, so a destination whose last subscription was
                // removed gets an empty array here.
                var subscriptions = EventSubscriptions.Values.Where(s =>
                    (s.Destination == destinationSubscriptions.Key)
                    && (s.CallbackCount > 0)
                ).ToArray();

                // Without an existing connection, one is created only when there is something to
                // subscribe to; an empty result leaves the destination without a connection.
                if (!EventConnections.TryGetValue(destinationSubscriptions.Key, out var connection))
                {
                    lock (EventConnections)
                    {
                        if (subscriptions.Any())
                        {
                            EventConnections[destinationSubscriptions.Key] = connection = ConnectionFactory.CreateConnection(this, destinationSubscriptions.Key, subscriptions);
                        }
                    }
                }
                else if(subscriptions.Any())
                {
                    // The connection receives the full current list for its destination, not just
                    // the change.
                    await connection.UpdateSubscriptionsAsync(subscriptions, cancellationToken);
                }
                else
                {
                    lock (EventConnections)
                    {
                        // Taking the connection out of the table before closing it means
                        // GetConnections stops listing it even while the close is still running.
                        EventConnections.Remove(destinationSubscriptions.Key);
                    }
                    await connection.CloseConnectionAsync();
                }
            }

            Logger.Trace("SSE Client Update Subscriptions Finished");
        }
    }

    /// <summary>
    /// Record equality compares these three values, so Clients and callbacks are not part of the
    /// key; two requests that differ only in client name land in the same entry.
    /// </summary>
    record SubscriptionKey(Type? EventDataType, ServerSentEventDestination Destination, ServerSentEventSelection Selection)
    {
        public SubscriptionKey(ServerSentEventClientSubscription subscription)
          : this(subscription.EventDataType, subscription.Destination, subscription.Selection)
        {
        }
        public SubscriptionKey(ServerSentEventActiveSubscription subscription)
          : this(subscription.EventDataType, subscription.Destination, subscription.Selection)
        {
        }
    }

    private ServerSentEventActiveSubscription AddSubscription(ServerSentEventClientSubscription subscription)
    {
        // A missing client list is filled with the configured client name. RemoveSubscription does
        // the same, so an add and its later removal describe the same clients.
        if(subscription.Clients == null)
        {
            subscription = subscription with
            {
                Clients = OptionsMonitor.CurrentValue.GetClientName().AsArray()
            };
        }

        if (EventSubscriptions.TryGetValue(new SubscriptionKey(subscription), out var collection))
        {
            collection.AddSubscription(subscription);
            return collection;
        }

        EventSubscriptions[new SubscriptionKey(subscription)] = collection = new ServerSentEventActiveSubscription(subscription);

        return collection;
    }

    private ServerSentEventActiveSubscription RemoveSubscription(ServerSentEventClientSubscription subscription)
    {
        // Throws when no entry has this key, for example after the last callback for it was
        // already removed.
        if(!EventSubscriptions.TryGetValue(new SubscriptionKey(subscription), out var collection))
        {
            throw new Exception("SSE Missing subscription");
        }

        if (subscription.Clients == null)
        {
            subscription = subscription with
            {
                Clients = OptionsMonitor.CurrentValue.GetClientName().AsArray()
            };
        }

        collection.RemoveSubscription(subscription);

        // The emptied entry is still returned, so its destination appears in the changes, and a
        // destination with nothing left gets its connection closed.
        if (collection.CallbackCount == 0)
        {
            EventSubscriptions.Remove(new SubscriptionKey(subscription));
        }

        return collection;
    }

    /// <summary>
    /// Handle returned by SubscribeAsync; it keeps the exact array it was given, so disposal
    /// removes the same subscriptions that were added.
    /// </summary>
    private class Subscriptions : IAsyncDisposable
    {
        private readonly IServerSentEventClient Host;
        private readonly ServerSentEventClientSubscription[] ClientSubscriptions;

        public Subscriptions(IServerSentEventClient host, ServerSentEventClientSubscription[] subscriptions)
        {
            Host = host;
            ClientSubscriptions = subscriptions;
        }

        public async ValueTask DisposeAsync()
        {
            // Passes no cancellation token, so the removal cannot be cancelled once disposal
            // starts; disposing twice sends a second removal.
            await Host.UpdateSubscriptionAsync(ClientSubscriptions, null, default);
        }
    }
}
