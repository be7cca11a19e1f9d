/*
 * Bridges incoming SSE server connections to upstream SSE client subscriptions. When the server's
 * connection set changes, each incoming connection is kept only if it matches the listen path. Its
 * subscriptions are mirrored as proxy client subscriptions to the configured destination and
 * recorded in a Registration keyed by its HttpContext. Events that arrive upstream are re-encoded
 * as UTF-8 and scheduled back onto the originating connection and subscription id. When upstream
 * client connections change, the proxy subscriptions of the connected ones are pushed to the
 * server. ServerRegistrations is only touched while Monitor is held.
 */
using Microsoft.AspNetCore.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

using Platform.Events;
using Platform.Hosting;
using Platform.Logging;
using Platform.Memory;
using Platform.ServerSentEvents.Models;
using Platform.ServerSentEvents.Proxy.Options;
using Platform.Tasks;

namespace Platform.ServerSentEvents.Proxy.Tasks
{
    /// <summary>
    /// Defines the <see cref="ServerSentEventProxyBackgroundTask" />
    /// </summary>
    /// <seealso cref="RestartableBackgroundTask" />
    internal class ServerSentEventProxyBackgroundTask : RestartableBackgroundTask
    {
        #region Fields

        private readonly Options.ServerSentEventProxyOptions Options;
        private readonly IServerSentEventClient ServerSentEventClient;
        private readonly IServerSentEventServer ServerSentEventServer;
        private readonly IMemoryPool<byte> MemoryPool;
        /// <summary>
        /// Serializes connection-change handling so register, update and unregister passes never
        /// interleave on ServerRegistrations.
        /// </summary>
        private readonly AsyncMonitor Monitor = new AsyncMonitor();
        /// <summary>
        /// One entry per incoming connection; the entry's Subscriptions are what has been sent
        /// upstream and must be passed back as "previous" on update or removal.
        /// </summary>
        private readonly Dictionary<HttpContext, Registration> ServerRegistrations = new Dictionary<HttpContext, Registration>();

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="ServerSentEventProxyBackgroundTask"/> class.
        /// </summary>
        /// <param name="options">The options<see cref="ServerSentEventProxyOptions"/></param>
        public ServerSentEventProxyBackgroundTask(ServerSentEventProxyOptions options, IMemoryPool<byte> memoryPool, IServerSentEventClient serverSentEventClient, IServerSentEventServer serverSentEventServer)
        {
            Options = options;
            MemoryPool = memoryPool;
            ServerSentEventClient = serverSentEventClient;
            ServerSentEventServer = serverSentEventServer;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Both handlers stay attached only while the delay runs. Cancelling the token ends the
        /// delay with an exception, and leaving the using blocks detaches the handlers.
        /// </summary>
        protected override async Task OnRunAsync(CancellationToken cancellationToken)
        {
            using (Event.SubscribeAsync<IServerSentEventServerConnection[]>((s) => ServerSentEventServer.ConnectionsChanged += s, (s) => ServerSentEventServer.ConnectionsChanged -= s, ServerSentEventServer_ConnectionsChanged))
            using (Event.SubscribeAsync<IServerSentEventClientConnection[]>((s) => ServerSentEventClient.ConnectionsChanged += s, (s) => ServerSentEventClient.ConnectionsChanged -= s, ServerSentEventClient_ConnectionsChanged))
            {
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
        }

        /// <summary>
        /// Disconnected upstream connections contribute nothing; with none connected an empty array
        /// is passed, and the full set is handed over each time rather than a change.
        /// </summary>
        private async Task ServerSentEventClient_ConnectionsChanged(object sender, IServerSentEventClientConnection[] connections, CancellationToken cancellationToken)
        {
            var proxySubscriptions = connections.Where(c => c.IsConnected).SelectMany(c => c.ProxySubscriptions).ToArray();
            ServerSentEventServer.SetProxySubscriptions(proxySubscriptions);
        }

        /// <summary>
        /// Exceptions are logged as warnings instead of being propagated to the event source; a
        /// failure midway leaves registrations handled before it in place.
        /// </summary>
        private async Task ServerSentEventServer_ConnectionsChanged(object sender, IServerSentEventServerConnection[] connections, CancellationToken cancellationToken)
        {
            try
            {
                Logger.Information($"SSE Proxy Incoming connections changed");

                // Example: "/events/" trims to "events" and becomes "/events", which
                // StartsWithSegments matches for "/events" and "/events/x" but not "/eventsx".
                var filter = Options.ProxyListenPath?.Trim('/');
                if (!String.IsNullOrEmpty(Options.ProxyListenPath))
                {
                    connections = connections.Where(c => c.HttpContext.Request.Path.StartsWithSegments("/" + filter)).ToArray();
                }

                // The lock is held across every await of upstream updates, so a slow upstream call
                // delays the next change.
                using (await Monitor.LockAsync(cancellationToken))
                {
                    foreach (var connection in connections)
                    {
                        // An unknown HttpContext is registered, and a known one is updated, which
                        // may be skipped if nothing changed.
                        if (!ServerRegistrations.TryGetValue(connection.HttpContext, out var _))
                        {
                            await RegisterConnectionAsync(connection, cancellationToken);
                        }
                        else
                        {
                            await UpdateConnectionAsync(connection, cancellationToken);
                        }
                    }

                    // Connections missing from the filtered list, including ones that no longer
                    // match the path, are unregistered; the keys are copied, as unregistering
                    // removes from the dictionary.
                    foreach (var httpContext in ServerRegistrations.Keys.ToArray())
                    {
                        if (!connections.Any(c => ReferenceEquals(c.HttpContext, httpContext)))
                        {
                            await UnregisterConnectionAsync(httpContext, cancellationToken);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning(ex, $"SSE Proxy Error while handling incoming connections change");
            }
        }

        /// <summary>
        /// XOR of the two delegate hash codes, 0 when both are null; used only in log lines to pair
        /// added and removed subscriptions.
        /// </summary>
        private Int32 GetCallbackHashCode(ServerSentEventClientSubscription s)
        {
            return (s.Callback?.GetHashCode() ?? 0) ^ (s.CallbackAsync?.GetHashCode() ?? 0);
        }


        private ServerSentEventDestination CreateDestination()
        {
            return Options.ToDestination();
        }

        /// <summary>
        /// Wraps one server subscription as an upstream proxy subscription that keeps its
        /// selection, id and client list, so upstream events can be routed back by that id.
        /// </summary>
        private ServerSentEventClientSubscription CreateSubscription(IServerSentEventServerConnection connection, ServerSentEventDestination destination, ServerSentEventServerSubscription subscription)
        {
            Action<Object> Callback = (data) =>
            {
                // Data of any other type is dropped silently.
                if (data is MemoryBuffer<Char> buffer)
                {
                    Logger.Trace($"SSE Proxy incoming event {subscription.Selection.Name} ({subscription.Id}) for [{subscription.Clients.ToString(",")}] to {connection.ConnectionId}");
                    // The exact UTF-8 length is computed first, e.g. "é" is one char but two
                    // bytes, so the pooled buffer is sized to the encoded bytes and not the char
                    // count.
                    var byteCount = Encoding.UTF8.GetByteCount(buffer.Memory.Span);
                    var byteBuffer = new MemoryBuffer<Byte>(MemoryPool.Get(byteCount), byteCount);
                    Encoding.UTF8.GetBytes(buffer.Memory.Span, byteBuffer.Memory.Span);
                    ServerSentEventServer.Schedule(connection.ConnectionId, subscription.Id, byteBuffer);
                }
            };
            return ServerSentEventClientSubscription.CreateProxy(destination, subscription.Selection, Callback, subscription.Id, subscription.Clients);
        }

        /// <summary>
        /// One destination is created per connection and stored in the Registration, so later
        /// updates target the same destination object.
        /// </summary>
        private async Task RegisterConnectionAsync(IServerSentEventServerConnection connection, CancellationToken cancellationToken)
        {
            var destination = CreateDestination();
            var subscriptions = connection.GetSubscriptions().Select(s => CreateSubscription(connection, destination, s)).ToArray();

            // Zip pairs server subscriptions with their proxies by position, which relies on
            // GetSubscriptions returning the same order on both calls.
            var mapping = connection.GetSubscriptions().Zip(subscriptions).Select(z => $"Adding {z.First.Selection.Name} @ [{z.First.Clients.ToString(",")}] : {z.First.Id} => {GetCallbackHashCode(z.Second)}").ToString("\r\n");
            Logger.Information($"SSE Proxy Register Connection {connection.ConnectionId}", mapping);

            // The entry is stored before the upstream call, so if that call throws, the
            // registration still exists and later passes treat the connection as known.
            ServerRegistrations[connection.HttpContext] = new Registration(connection, destination, subscriptions);

            // A null previous set means nothing upstream is removed; only the new subscriptions
            // are added.
            await ServerSentEventClient.UpdateSubscriptionAsync(null, subscriptions, cancellationToken);
        }

        private async Task UpdateConnectionAsync(IServerSentEventServerConnection connection, CancellationToken cancellationToken)
        {
            // Only reached for connections already present in the dictionary.
            if (!ServerRegistrations.TryGetValue(connection.HttpContext, out var registration))
            {
                return;
            }

            // Differing counts always force a rebuild; equal counts fall through to the pair
            // comparison.
            if (registration.Subscriptions.Length == connection.GetSubscriptions().Length)
            {
                // Compares flattened (client, selection) pairs; if both sides hold the same pairs
                // the update is skipped. Duplicate pairs collapse in the set, and ids are not
                // compared.
                var current = new HashSet<(String client, ServerSentEventSelection selection)>(registration.Subscriptions.SelectMany(s => s.Clients.Select(o => (o, s.Selection))));
                if (current.SetEquals(connection.GetSubscriptions().SelectMany(s => s.Clients.Select(o => (o, s.Selection)))))
                {
                    return;
                }
            }

            var subscriptions = connection.GetSubscriptions();

            var previous = registration.Subscriptions;
            // Every subscription is rebuilt with a fresh callback rather than diffed, so all
            // previous upstream subscriptions are replaced as a whole.
            var updated = subscriptions.Select(s => CreateSubscription(connection, registration.Destination, s)).ToArray();

            var mapping = String.Join("\r\n", subscriptions.Zip(updated).Select(z => $"Adding {z.First.Selection.Name} @ [{z.First.Clients.ToString(",")}] : {GetCallbackHashCode(z.Second)} <= {z.First.Id}").Concat(previous.Select(s => $"Remove {s.Selection.Name} @ [{s.Clients.ToString(",")}] : {GetCallbackHashCode(s)}")));
            Logger.Information($"SSE Proxy Update Connection {connection.ConnectionId}", mapping);

            // The record is copied with the new array and the dictionary entry is replaced;
            // connection and destination carry over unchanged.
            ServerRegistrations[connection.HttpContext] = registration with { Subscriptions = updated };

            await ServerSentEventClient.UpdateSubscriptionAsync(previous, updated, cancellationToken);
        }

        private async Task UnregisterConnectionAsync(HttpContext httpContext, CancellationToken cancellationToken)
        {
            if (!ServerRegistrations.TryGetValue(httpContext, out var registration))
            {
                return;
            }

            var previous = registration.Subscriptions;

            var mapping = String.Join("\r\n", previous.Select(s => $"Remove {s.Selection.Name} @ [{s.Clients.ToString(",")}] : {GetCallbackHashCode(s)}"));
            Logger.Information($"SSE Proxy Unregister Connection {registration.Connection.ConnectionId}", mapping);

            // The entry is removed before the upstream call, so a failing removal upstream is not
            // retried on later passes.
            ServerRegistrations.Remove(httpContext);

            // A null updated set asks the client only to remove the previous subscriptions.
            await ServerSentEventClient.UpdateSubscriptionAsync(previous, null, cancellationToken);
        }

        #endregion

        #region Records

        /// <summary>
        /// Defines the <see cref="Registration" />
        /// </summary>
        /// <param name="Connection">The connection<see cref="IServerSentEventServerConnection"/></param>
        /// <param name="Destination">The destination<see cref="ServerSentEventDestination"/></param>
        /// <param name="Subscriptions">The subscriptions<see cref="ServerSentEventClientSubscription[]"/></param>
        private record Registration(IServerSentEventServerConnection Connection, ServerSentEventDestination Destination, ServerSentEventClientSubscription[] Subscriptions);

        #endregion
    }
}
