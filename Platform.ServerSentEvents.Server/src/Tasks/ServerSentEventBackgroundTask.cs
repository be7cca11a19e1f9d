/*
 * Holds open server-sent-event HTTP connections and pushes events to them from a background worker
 * loop. Senders and subscription updates build arrays of destinations, hand them to the base
 * worker through Enqueue, and then call Run; OnRunAsync takes them back with Dequeue, writes each
 * one to its connection's response, and disposes the data buffers. After sending, it writes
 * keep-alive newlines to quiet connections and returns the delay until the next one is due. The
 * Connections dictionary is guarded by locking on itself, and the SubscriptionsHaveChanged flag is
 * set under that lock and cleared by the worker, which then raises ConnectionsChanged.
 */
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Events;
using Platform.Hosting;
using Platform.Logging;
using Platform.Memory;
using Platform.ServerSentEvents.Models;
using Platform.ServerSentEvents.Options;
using Platform.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.ServerSentEvents.Tasks;

/// <summary>
/// The class implements both aliased interfaces, so events sent through the dispatcher reach the
/// connections registered through ListenAsync on this same instance.
/// </summary>
[ServiceAlias (typeof (IServerSentEventServer))]
[ServiceAlias (typeof (IServerSentEventDispatcher))]
internal class ServerSentEventBackgroundTask : WorkerBackgroundTask<ServerSentEventDestination[]>, IServerSentEventServer, IServerSentEventDispatcher
    {
    /// <summary>
    /// Keyed by ConnectionId, and every access locks on this dictionary; adding a connection whose
    /// id is already present replaces the earlier entry.
    /// </summary>
    private readonly Dictionary<string, ServerSentEventConnection> Connections = new Dictionary<string, ServerSentEventConnection>();
    private readonly IStopwatchService StopwatchService;
    private readonly IOptionsMonitor<ServerSentEventServerOptions> OptionsMonitor;
    private readonly IServerSentEventFactory ServerSentEventFactory;
    /// <summary>
    /// Set by add, remove and subscription updates, then read and cleared by GetChangedConnections,
    /// so any number of changes between worker runs raise ConnectionsChanged once.
    /// </summary>
    private bool SubscriptionsHaveChanged;
    /// <summary>
    /// Starts empty and is replaced as a whole by SetProxySubscriptions; each new
    /// proxy-subscription destination is built from the array current at that moment.
    /// </summary>
    private ServerSentEventProxySubscription[] ProxySubscriptions = { };

    public ServerSentEventBackgroundTask (IServerSentEventFactory serverSentEventFactory, IOptionsMonitor<ServerSentEventServerOptions> optionsMonitor, IStopwatchService stopwatchService)
        {
        this.ServerSentEventFactory = serverSentEventFactory;
        this.OptionsMonitor         = optionsMonitor;
        this.StopwatchService       = stopwatchService;
        }

    public event AsyncEventHandler<IServerSentEventServerConnection[]>? ConnectionsChanged;

    /// <summary>
    /// Read from the current options on each access, so a changed server name is picked up without
    /// recreating the task.
    /// </summary>
    public String Name => this.OptionsMonitor.CurrentValue.GetServerName ();

    protected virtual async Task OnSubscriptionsChangedAsync (IServerSentEventServerConnection[] connections, CancellationToken cancellationToken)
        {
        // The handler is copied to a local first, so a subscriber detaching between the null check
        // and the call cannot cause a null reference.
        var handler = this.ConnectionsChanged;

        if (handler != null)
            await handler.InvokeAsync (this, connections, cancellationToken);
        }

    IServerSentEventServerConnection[] IServerSentEventServer.GetConnections ()
    {
        return this.GetConnections ();
    }

    #region IServerSentEventDispatcher

    public void Schedule (String connectionId, String subscriptionId, MemoryBuffer<Byte> data)
        {
        // An unknown connection or subscription id returns without enqueuing anything or waking
        // the worker.
        var connection = this.GetConnection (connectionId);
        if (connection == null)
            return;

        var subscription = connection.Subscriptions.FirstOrDefault (s => s.Id == subscriptionId);
        if (subscription == null)
            return;

        // The destination carries the subscription's id and its selection name, which OnRunAsync
        // uses for sending and logging.
        this.Enqueue (new[] { new ServerSentEventDestination (connection, subscription.Id, subscription.Selection.Name, data) });
        this.Run ();
        }

    public void SendEvent<TEventData> (TEventData data, String? name, Object? context) where TEventData : class
        {
        // The event name defaults to the data type's name; for example, sending an OrderCreated
        // object with a null name yields an event named "OrderCreated".
        var @event = new ServerSentEvent<TEventData> (data, name ?? typeof (TEventData).Name, context);
        var destinations = new List<ServerSentEventDestination> ();

        foreach (var connection in this.GetConnections ())
            {
            // The factory decides, connection by connection, which destinations an event produces;
            // a connection can yield none.
            foreach (var destination in this.ServerSentEventFactory.CreateDestinations (connection, @event))
                {
                destinations.Add (destination);
                }
            }

        // When no connection produced a destination, nothing is enqueued and the worker is not
        // woken.
        if (destinations.Count == 0)
            return;

        // All destinations for one event go into one batch, so OnRunAsync disposes their buffers
        // only after the whole batch has been written.
        this.Enqueue (destinations.ToArray ());

        this.Run ();
        }

    public async Task SendEventAsync<TEventData> (TEventData data, String? name, Object? context, CancellationToken cancellationToken) where TEventData : class
        {
        var @event = new ServerSentEvent<TEventData> (data, name ?? typeof (TEventData).Name, context);
        var destinations = new List<ServerSentEventDestination> ();

        foreach (var connection in this.GetConnections ())
            {
            // The enumerator is disposed in the finally block even if cancellation or the factory
            // throws partway through.
            var enumerator = this.ServerSentEventFactory.CreateDestinationsAsync (connection, @event, cancellationToken).GetAsyncEnumerator ();
            try
                {
                while (await enumerator.MoveNextAsync ())
                    {
                    destinations.Add (enumerator.Current);
                    }
                }
            finally
                {
                await enumerator.DisposeAsync ();
                }
            }

        if (destinations.Count == 0)
            return;

        this.Enqueue (destinations.ToArray ());

        this.Run ();
        }
    #endregion

    /// <summary>
    /// Entry point for a new server side events connection
    /// </summary>
    /// <param name="connection"></param>
    /// <returns></returns>
    public async Task ListenAsync (ServerSentEventConnection connection)
        {
        //--- Add connection ------------------------------------------------
        this.AddConnection (connection);
        //-------------------------------------------------------------------
        try
            {
            // An infinite delay completes only when the request is aborted, and it then throws;
            // the finally block removes the connection, and the exception still reaches the
            // caller.
            await Task.Delay (Timeout.InfiniteTimeSpan, connection.HttpContext.RequestAborted);
            }
        finally
            {
            //--- Remove connection ------------------------------------------------
            this.RemoveConnection (connection);
            //----------------------------------------------------------------------
            }
        }

    /// <summary>
    /// Update client subscription and mark for change.
    /// </summary>
    /// <param name="connectionId"></param>
    /// <param name="subscriptions"></param>
    public void UpdateSubscriptions (String connectionId, ServerSentEventSubscription[] subscriptions)
        {
        lock (this.Connections)
            {
            // An unknown connection id is ignored.
            if (!this.Connections.TryGetValue (connectionId, out var connection))
                return;

            // The entry is reassigned because the connection's UpdateSubscriptions returns the
            // value to store, and each incoming subscription is wrapped as a server subscription.
            this.Connections[connectionId] = connection.UpdateSubscriptions (subscriptions.Select (s => new ServerSentEventServerSubscription (s)).ToArray ());
            this.SubscriptionsHaveChanged  = true;

            this.ScheduleProxySubscription (connection);
            this.Run ();
            }
        }

    private String? GetLoggerDetails (ServerSentEventDestination destination)
        {
        // Comparing with true treats an unset option the same as false, so no body is decoded.
        if (this.OptionsMonitor.CurrentValue.LogEventBody != true)
            return null;

        // The whole payload is decoded as UTF-8 only to attach it to the trace log.
        return System.Text.Encoding.UTF8.GetString (destination.Data.Memory.Span);
        }

    /// <summary>
    /// Rune background task processing of the client subscriptions
    /// </summary>
    /// <param name="cancellationToken"></param>
    /// <returns>Delay untill the work should run agian</returns>
    protected override async Task<TimeSpan?> OnRunAsync (DateTimeOffset now, CancellationToken cancellationToken)
        {
        // Listeners are notified with the connection snapshot before any queued work is sent.
        if (this.GetChangedConnections (out var connections))
            await this.OnSubscriptionsChangedAsync (connections, cancellationToken);

        var work = this.Dequeue ();

        /* Process work */
        var stopwatchNow = this.StopwatchService.Elapsed;

        foreach (var destinations in work)
            {
            foreach (var destination in destinations)
                {
                var connection = destination.Connection;
                // The reconnection delay is in milliseconds and stays null when the option is not
                // set; it is passed along with every event.
                var reconnectionTime = (int?)connection.Options.GetClientReconnectionDelay ()?.TotalMilliseconds;

                try
                    {
                    this.Logger.Trace ($"SSE Server Sending {destination.Name} for {destination.Id} on connection {connection.ConnectionId}", this.GetLoggerDetails (destination));
                    // With the linked token, the write stops if either the client disconnects or
                    // the worker is cancelled.
                    using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource (connection.HttpContext.RequestAborted, cancellationToken);

                    await destination.Connection.HttpContext.SendEventAsync (destination, reconnectionTime, cancellationTokenSource.Token);
                    connection.LastEventTime = stopwatchNow;
                    }
                catch (ObjectDisposedException error) when (error.ObjectName == "Collection" || error.ObjectName == "HttpResponseStream") // Connection has been closed.
                    { }
                catch (Exception error)
                    {
                    this.Logger.Warning (error, $"SSE Server Error {destination.Name} for {destination.Id} on connection {connection.ConnectionId}");
                    }
                }

            // Several destinations can share one buffer, so grouping by buffer disposes each
            // distinct buffer once; for example, three destinations sharing one buffer lead to a
            // single Dispose.
            foreach (var group in destinations.GroupBy (d => d.Data))
                {
                group.Key.Dispose ();
                }
            }

        // The returned delay tells the worker when to run again for keep-alives; it is null when
        // no connection has a keep-alive interval.
        return await this.ProcessKeepAliveAsync (stopwatchNow, cancellationToken);
        }

    /// <summary>
    /// Responsible for keeping the connection alive
    /// </summary>
    /// <param name="now"></param>
    /// <param name="cancellationToken"></param>
    /// <returns></returns>
    private async Task<TimeSpan?> ProcessKeepAliveAsync (TimeSpan now, CancellationToken cancellationToken)
        {
        TimeSpan? nextRun = null;
        var connections = this.GetConnections ();

        foreach (var connection in connections.Where (c => c.KeepAlive.HasValue))
            {
            // A keep-alive goes out once half the interval has passed without an event; with
            // KeepAlive of 30s, a last event at 100s and now at 116s, 116 > 115, so one is sent
            // and LastEventTime becomes 116.
            if (connection.LastEventTime == null || now > connection.LastEventTime + (connection.KeepAlive / 2))
                {
                await this.SendKeepAliveAsync (connection, cancellationToken);
                connection.LastEventTime = now;
                }

            // This is the earliest half-interval deadline across all connections; in that example
            // it is 116 + 15 = 131s.
            var next = connection.LastEventTime + (connection.KeepAlive / 2);
            if (nextRun == null || next < nextRun)
                nextRun = next;
            }

        if (nextRun != null)
            nextRun = nextRun <= now ? TimeSpan.Zero : nextRun - now;

        return nextRun;
        }

    private async Task SendKeepAliveAsync (ServerSentEventConnection connection, CancellationToken cancellationToken)
        {
        try
            {
            // A lone newline carries no event data; it only keeps bytes moving on an idle
            // connection.
            await connection.HttpContext.Response.Body.WriteTextAsync ("\n", cancellationToken);
            }
        catch (ObjectDisposedException error) when (error.ObjectName == "Collection") // Connection has been closed.
            { }
        catch (Exception error)
            {
            this.Logger.Warning (error, "SSE Server KeepAlive Error");
            }
        }

    public void SetProxySubscriptions (ServerSentEventProxySubscription[] subscriptions)
        {
        // Normalizing before comparing means that lists differing only in what Normalize removes
        // count as equal and cause no work.
        subscriptions = ServerSentEventProxySubscriptionExtensions.Normalize (subscriptions)
                                                                  .ToArray ();

        lock (this.ProxySubscriptions)
            {
            if (ServerSentEventProxySubscriptionExtensions.IsEqualTo (this.ProxySubscriptions, subscriptions))
                return;

            this.ProxySubscriptions = subscriptions;
            }

        // Each current connection gets a fresh proxy-subscription destination, and one Run call
        // wakes the worker for all of them.
        foreach (var connection in this.GetConnections ())
            this.ScheduleProxySubscription (connection);

        this.Run ();
        }

    private void ScheduleProxySubscription (ServerSentEventConnection connection)
        {
        // One destination is built from the connection and the whole proxy list, then enqueued as
        // a single-item batch.
        var destination = this.ServerSentEventFactory.CreateProxySubscription (connection, this.ProxySubscriptions);
        this.Enqueue (destination.AsArray ());
        }

    #region Connection & subscription management

    /// <summary>
    /// Add connection and mark for change
    /// </summary>
    /// <param name="connection"></param>
    private ServerSentEventConnection[] AddConnection (ServerSentEventConnection connection)
        {
        lock (this.Connections)
            {
            this.Connections[connection.ConnectionId] = connection;
            this.SubscriptionsHaveChanged             = true;

            this.ScheduleProxySubscription (connection);
            this.Run ();

            return this.Connections.Values.ToArray ();
            }
        }

    /// <summary>
    /// Remove clinet connection and mark for change
    /// </summary>
    /// <param name="connection"></param>
    private ServerSentEventConnection[] RemoveConnection (ServerSentEventConnection connection)
        {
        lock (this.Connections)
            {
            this.Connections.Remove (connection.ConnectionId);
            this.SubscriptionsHaveChanged = true;

            this.Run ();

            return this.Connections.Values.ToArray ();
            }
        }

    private bool GetChangedConnections (out ServerSentEventConnection[] connections)
        {
        lock (this.Connections)
            {
            // The flag is read and cleared under the same lock, so a change made concurrently is
            // either seen now or kept for the next run, never lost.
            var changed = this.SubscriptionsHaveChanged;

            this.SubscriptionsHaveChanged = false;
            // Snapshot arrays let callers iterate without holding the lock while sending.
            connections = this.Connections.Values.ToArray ();

            return changed;
            }
        }

    private ServerSentEventConnection[] GetConnections ()
        {
        lock (this.Connections)
            return this.Connections.Values.ToArray ();
        }

    private ServerSentEventConnection? GetConnection (String connectionId)
        {
        // Returns null for an unknown id.
        lock (this.Connections)
            {
            return
                this.Connections.TryGetValue (connectionId, out var connection) ?
                    connection :
                    null;
            }
        }
    #endregion
    }
