/*
 * Base class for one connection of a message bus. Each instance carries string messages over a
 * link that subclasses supply through OnSendMessageAsync and OnReceiveMessageAsync. StartServer or
 * StartClient attaches the transport to a bus and starts WorkerAsync on the thread pool. That
 * worker runs a transmitter loop, which drains SendQueue one message at a time, and a receiver
 * loop, which starts a separate processing task for each incoming string. The two ends exchange
 * Connection/Register commands carrying host registrations, which the bus uses to route messages.
 * When either loop ends, DisconnectToken stops the other, in-flight receives are awaited, and
 * cleanup removes the transport from the bus.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Implementation;
using Platform.Logging;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.Services;
using Platform.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus
{
    /// <summary>
    /// Subclasses supply the endpoints, the transport label and the raw string send and receive.
    /// Everything else here, including queuing, routing, registration exchange and shutdown, is
    /// shared.
    /// </summary>
    [Transient]
    public abstract class MessageBusTransport
        : IMessageBusTransport
    {
        /// <summary>
        /// Messages on this topic with the Register, Query or Report subjects, sent as commands,
        /// are control traffic. ReceiveMessageAsync handles them here and never hands them to
        /// filters or to the bus.
        /// </summary>
        protected const string ConnectionTopic = "Connection";
        protected const string RegisterSubject = "Register";
        protected const string QuerySubject = "Query";
        protected const string ReportSubject = "Report";

        protected readonly ILogger Logger;
        protected readonly IMessageBusFactory Factory;
        protected readonly IServiceProvider ServiceProvider;
        protected readonly IClockService ClockService;

        /// <summary>
        /// Owned by this instance. Disconnect cancels it, and OnCleanupAsync disposes it under Lock
        /// after setting IsDisconnected, so Disconnect never cancels a disposed source.
        /// </summary>
        protected readonly CancellationTokenSource DisconnectToken;
        /// <summary>
        /// Pairs each header with its still-encoded content. The header is turned into the full
        /// wire string only when the transmitter dequeues the pair.
        /// </summary>
        protected readonly AsyncQueue<(MessageHeader Header, String Json)> SendQueue;
        /// <summary>
        /// Holds receive tasks that are still running, so shutdown can wait for them. Each task
        /// removes itself when it completes.
        /// </summary>
        protected readonly ConcurrentHashSet<Task> ReceiveQueue;

        /// <summary>
        /// Guards the two registration arrays and the pair DisconnectToken/IsDisconnected.
        /// </summary>
        protected readonly Object Lock = new Object();
        protected Boolean IsDisconnected;

        // Abstract / Virtual properties.

        public abstract String Transport
        {
            get;
        }
        public abstract EndPoint LocalEndPoint
        {
            get;
        }
        public abstract EndPoint RemoteEndPoint
        {
            get;
        }

        // Abstract / Virtual methods.

        protected abstract Task OnSendMessageAsync(String content, CancellationToken cancellationToken);
        protected abstract Task<String> OnReceiveMessageAsync(CancellationToken cancellationToken);

        /// <summary>
        /// GetRequiredService throws if the clock, logger factory, converter or factory service is
        /// not registered. The logger category comes from the runtime subclass type, not from this
        /// base class.
        /// </summary>
        public MessageBusTransport(IServiceProvider provider)
        {
            this.ServiceProvider = provider;

            this.ClockService = provider.GetRequiredService<IClockService>();
            this.Logger = ServiceProvider.GetRequiredService<ILoggerFactory>().CreateLogger(this.GetType());
            this.Converter = ServiceProvider.GetRequiredService<IMessageBusConverter>();

            this.Factory = ServiceProvider.GetRequiredService<IMessageBusFactory>();

            this.DisconnectToken = new CancellationTokenSource();
            this.SendQueue = new AsyncQueue<(MessageHeader Header, String Json)>();
            this.ReceiveQueue = new ConcurrentHashSet<Task>();
        }

        // Application Parameters

        public String Name
        {
            get;
            protected set;
        }
        public String HostFullName
        {
            get;
            protected set;
        }
        public virtual Boolean IsClient
        {
            get;
            protected set;
        }
        /// <summary>
        /// Default route cost of 1.0. AddCost applies it to registrations received from the peer,
        /// and AddRoute applies it to registrations advertised to the peer.
        /// </summary>
        public virtual Double Cost
        {
            get;
            protected set;
        } = 1.0;

        public IMessageBus MessageBus
        {
            get;
            protected set;
        }

        public IMessageBusConverter Converter
        {
            get;
        }

        /// <summary>
        /// Starts empty rather than null, so filtering and RemoteHostPaths work before the peer has
        /// registered.
        /// </summary>
        private HostRegistration[] _IncomingRegistrations = new HostRegistration[0];
        public HostRegistration[] IncomingRegistrations
        {
            get
            {
                return this._IncomingRegistrations;
            }
            // Computes the difference against the old array and swaps in the new array under Lock.
            // Listeners on the bus are notified outside the lock, and only when the difference is
            // not empty.
            protected set
            {
                TransportRegistrationChange change;
                lock (Lock)
                {
                    // The difference is taken before assignment, because after assignment the old
                    // array is no longer available to compare.
                    change = TransportRegistrationChange.Create(this, this._IncomingRegistrations, value);
                    this._IncomingRegistrations = value;
                    if (!change.HasChanges)
                    {
                        return;
                    }
                }
                ((IMessageBusInternal)this.MessageBus).RaiseRegistrationChanges(change);
            }
        }

        private HostRegistration[] _OutgoingRegistrations = new HostRegistration[0];
        /// <summary>
        /// Whatever is advertised to the peer. Assigning a changed set immediately queues a
        /// Connection/Register command carrying the full new array.
        /// </summary>
        public HostRegistration[] OutgoingRegistrations
        {
            get
            {
                return this._OutgoingRegistrations;
            }
            protected set
            {
                lock (Lock)
                {
                    // An unchanged set returns without sending, so repeated recomputation does not
                    // flood the peer with identical registrations.
                    var change = TransportRegistrationChange.Create(this, this._OutgoingRegistrations, value);

                    this._OutgoingRegistrations = value;
                    if (!change.HasChanges)
                    {
                        return;
                    }
                }
                // Goes out with no recipient list and is sent on this transport only. It reads
                // MessageBus.HostFullName, so it needs MessageBus to be set by StartServer or
                // StartClient first.
                var header = Factory.CreateHeader(this.MessageBus.HostFullName, null, MessageType.Command, ConnectionTopic, RegisterSubject);
                var content = Converter.EncodeContent(value);

                this.SendMessage(header, content);
            }
        }

        // Connection Messages

        protected void ProcessIncomingRegistrationCommand(IncomingMessage message)
        {
            // The peer's full registration list replaces the previous one rather than being merged
            // with it. The list goes through UnLoop with this bus's host name and through AddCost
            // with this transport's Cost. The sender's From becomes HostFullName, which appears in
            // later log context.
            var registrations = message.GetContent<HostRegistration[]>().UnLoop(this.MessageBus.HostFullName).AddCost(this.Cost).ToArray();
            this.IncomingRegistrations = registrations;
            this.HostFullName = message.MessageHeader.From;
        }

        /// <summary>
        /// The change list is ignored. The whole outgoing set is recomputed, and the
        /// OutgoingRegistrations setter decides whether anything needs to be sent.
        /// </summary>
        protected void ProcessRegistrationChanged(IEnumerable<TransportRegistrationChange> changes)
        {
            this.OutgoingRegistrations = this.GetRegistrations();
        }

        /// <summary>
        /// Takes registrations from every other source on the bus, leaving out this transport's own
        /// group so the peer's entries are not echoed back to it. It flattens them and applies
        /// ForTransport against the peer's incoming registrations. It then stamps a route through
        /// this host with this transport's Cost.
        /// </summary>
        protected virtual HostRegistration[] GetRegistrations()
        {
            return this.MessageBus.GetRegistrations()
                .Where(t => t.Transport != this)
                .SelectMany(t => t.Registrations)
                .ForTransport(this.IncomingRegistrations)
                .AddRoute(this.MessageBus.HostFullName, this.Cost)
                .ToArray();
        }

        // Filter Interface

        public IEnumerable<HostRegistration> GetRegistrations(MessageHeader header)
        {
            // Reads the array once, so a concurrent setter cannot change the set partway through
            // filtering.
            var registrations = IncomingRegistrations;

            // Commands and requests match registrations by slave topic; events and responses match
            // by master topic. In every case the sender's own host is excluded and the To patterns
            // are applied.
            switch (header.Type)
            {
                case MessageType.Command:
                    {
                        return registrations
                            .NotForHost(header.From)
                            .WithHostPatterns(header.To)
                            .WithSlaveTopic(header.Topic);
                    }
                case MessageType.Event:
                    {
                        return registrations
                            .NotForHost(header.From)
                            .WithHostPatterns(header.To)
                            .WithMasterTopic(header.Topic);
                    }
                // A request goes to just one registration: the one with the lowest route cost. For
                // example, with routes costing 2.0 and 1.0, only the 1.0 entry is returned. If the
                // costs are equal, the earlier entry is kept.
                case MessageType.Request:
                    {
                        return registrations
                            .NotForHost(header.From)
                            .WithHostPatterns(header.To)
                            .WithSlaveTopic(header.Topic)
                            .OrderBy(t => t.GetRoute().Cost)
                            .Take(1);
                    }
                case MessageType.Response:
                    {
                        return registrations
                            .NotForHost(header.From)
                            .WithHostPatterns(header.To)
                            .WithMasterTopic(header.Topic)
                            .OrderBy(t => t.GetRoute().Cost)
                            .Take(1);
                    }
                // Any other message type matches nothing on this transport.
                default:
                    {
                        return Array.Empty<HostRegistration>();
                    }
            }
        }

        // Query Connection

        protected void ProcessIncomingQueryCommand(IncomingMessage message, CancellationToken cancellationToken)
        {
            // The duplicate check stops a query that arrives again over another path from being
            // forwarded and answered twice.
            if (((IMessageBusInternal)this.MessageBus).IsDuplicate(message.MessageHeader))
            {
                return;
            }

            // Forward query to other transports.

            var results = this.MessageBus.GetRegistrations();
            // Re-sends the query unchanged, with its original header, on every other live
            // transport. Groups with a null Transport are local and are skipped.
            foreach (var transport in results.Where(t => t.Transport != this && t.Transport != null))
            {
                transport.Transport.SendMessage(message.MessageHeader, message.GetContent());
            }

            // Make local response

            var responses = results.Select(r => new ConnectionReport()
            {
                TransportName = r.Transport?.Name,
                Registrations = r.Registrations
            }).ToArray();

            // The report is addressed only to the host that started the query.
            var reportTo = new String[] { message.MessageHeader.From };
            var header = Factory.CreateHeader(this.MessageBus.HostFullName, reportTo, MessageType.Command, ConnectionTopic, ReportSubject);

            var content = Converter.EncodeContent(responses);

            this.SendMessage(header, content);
        }

        protected void ProcessIncomingReportCommand(IncomingMessage message, CancellationToken cancellationToken)
        {
            // Reports are deduplicated the same way as queries. The bus dispatches a report before
            // it is relayed onward unchanged on every other transport.
            if (((IMessageBusInternal)this.MessageBus).IsDuplicate(message.MessageHeader))
            {
                return;
            }

            ((IMessageBusInternal)this.MessageBus).DispatchConnectionReport(message);

            foreach (var transport in this.MessageBus.GetRegistrations().Where(t => t.Transport != this && t.Transport != null))
            {
                transport.Transport.SendMessage(message.MessageHeader, message.GetContent());
            }
        }

        // Connection Bus

        protected virtual void StartServer(IMessageBus bus, String name, CancellationToken cancellationToken)
        {
            // Name, mode and bus must be set before anything else, because the logging context,
            // AddTransport and the worker all read them.
            this.Name = name;
            this.IsClient = false;

            this.MessageBus = bus;

            LoggerContext.Set("Mode", "Server");
            LoggerContext.Set("Server", this.Name);
            LoggerContext.Set("Transport", this.Transport);

            LoggerContext.Set("LocalEndpoint", this.LocalEndPoint?.ToString());
            LoggerContext.Set("RemoteEndpoint", this.RemoteEndPoint?.ToString());

            this.Logger.Debug($"Start {GetType().Name} server connection");

            ((IMessageBusInternal)this.MessageBus).AddTransport(this);

            // Returns without waiting. WaitUntilFinishedAsync observes WorkerTask, and the
            // cancellationToken passed in here is the caller's token, separate from
            // DisconnectToken.
            this.WorkerTask = Task.Run(() => this.WorkerAsync(cancellationToken));
        }

        protected virtual void StartClient(IMessageBus bus, String name, CancellationToken cancellationToken)
        {
            this.Name = name;
            this.IsClient = true;

            this.MessageBus = bus;

            LoggerContext.Set("Mode", "Client");
            LoggerContext.Set("Client", this.Name);
            LoggerContext.Set("Transport", this.Transport);

            LoggerContext.Set("LocalEndpoint", this.LocalEndPoint?.ToString());
            LoggerContext.Set("RemoteEndpoint", this.RemoteEndPoint?.ToString());

            this.Logger.Debug($"Start {GetType().Name} client connection");

            ((IMessageBusInternal)this.MessageBus).AddTransport(this);

            this.WorkerTask = Task.Run(() => this.WorkerAsync(cancellationToken));
        }

        // Common Support

        public void Disconnect()
        {
            // Does nothing once cleanup has marked the transport disconnected. Otherwise,
            // cancelling DisconnectToken makes both loops stop through the linked token. Calling
            // it repeatedly before cleanup just cancels again.
            lock (this.Lock)
            {
                if (this.IsDisconnected)
                {
                    return;
                }

                this.DisconnectToken.Cancel();
            }
        }

        private async Task WorkerAsync(CancellationToken cancellationToken)
        {
            try
            {
                try
                {
                    // The linked token is cancelled either by Disconnect or by the caller's token.
                    // Only this linked token reaches the loops.
                    using (var cancellationSource = CancellationTokenSource.CreateLinkedTokenSource(this.DisconnectToken.Token, cancellationToken))
                    {
                        // Registration changes on the bus are throttled to at most one
                        // recomputation per two seconds, and the subscription stops only on the
                        // caller's token.
                        this.MessageBus.RegistrationChanged.ToAsyncEnumerableStream(cancellationToken)
                            .LazyThrottle(TimeSpan.FromSeconds(2), cancellationToken)
                            .Subscribe((s, e) => this.ProcessRegistrationChanged(e));

                        // When the caller's token is cancelled, OnDisconnectAsync runs on the
                        // thread pool without being awaited. The registration is removed once
                        // OnWorkAsync returns.
                        using (var closer = cancellationToken.Register(() => { Task.Run(async () => { await this.OnDisconnectAsync(cancellationToken); }); }))
                        {
                            await this.OnWorkAsync(cancellationSource.Token);
                        }
                    }
                }
                catch (Exception exception)
                {
                    // An error is logged only when the caller did not ask to stop. Errors from a
                    // stop caused by Disconnect are still logged.
                    if (!cancellationToken.IsCancellationRequested)
                    {
                        this.Logger.Warning(exception, "Transport Error");
                    }
                }
            }
            finally
            {
                // Runs on every exit path, including when the worker failed.
                await this.OnCleanupAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Disposal and the IsDisconnected flag are set under Lock in a finally block. That way,
        /// even if OnDisconnectedAsync throws, later Disconnect calls return early instead of
        /// touching the disposed source.
        /// </summary>
        protected virtual async Task OnCleanupAsync(CancellationToken cancellationToken)
        {
            try
            {
                await this.OnDisconnectedAsync(cancellationToken);
            }
            finally
            {
                lock (this.Lock)
                {
                    this.DisconnectToken.Dispose();
                    this.IsDisconnected = true;
                }
            }
        }

        /// <summary>
        /// Hook for subclasses, called when the caller's token is cancelled. It does nothing by
        /// default.
        /// </summary>
        protected virtual Task OnDisconnectAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected virtual async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            // Start threads.

            var transmitter = Task.Run(() => this.RunTransmitterAsync(cancellationToken));
            var receiver = Task.Run(() => this.RunReceiverAsync(cancellationToken));

            // Wait until threads completed.

            try
            {
                await this.OnConnectedAsync(cancellationToken);

                // Whichever loop ends first, normally or by throwing, ends the connection.
                await Task.WhenAny(transmitter, receiver);
            }
            finally
            {
                // Cancels the linked token so the loop that is still running stops too.
                this.Disconnect();

                try
                {
                    // Exceptions from the loops propagate to WorkerAsync, where they are logged,
                    // but only after the in-flight receive tasks below have been awaited.
                    await Task.WhenAll(transmitter, receiver);
                }
                finally
                {
                    // A copy is awaited because tasks remove themselves from the set as they
                    // complete. Their outcome is not thrown, so the loops' error stays the one
                    // raised.
                    await Task.WhenAll(this.ReceiveQueue.ToArray()).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
                }
            }
        }

        /// <summary>
        /// One remote host name per line. It is used as detail in the "Lost connection" warning.
        /// </summary>
        protected String RemoteHostPaths => String.Join("\r\n", this.IncomingRegistrations.Select(r => r.HostFullName));

        protected virtual async Task RunReceiverAsync(CancellationToken cancellationToken)
        {
            LoggerContext.Set("Transport", this.Transport);
            LoggerContext.Set("Mode", this.IsClient ? "Client" : "Server");
            LoggerContext.Set("Client", this.IsClient ? this.Name : null);
            LoggerContext.Set("Server", this.IsClient ? null : this.Name);
            LoggerContext.Set("LocalEndpoint", this.LocalEndPoint?.ToString());
            LoggerContext.Set("RemoteEndpoint", this.RemoteEndPoint?.ToString());

            // Runs until OnReceiveMessageAsync or processing throws, which normally happens on
            // cancellation. No other exit exists.
            while (true)
            {
                await this.RunReceiveMessageAsync(cancellationToken);
            }
        }

        /// <summary>
        /// Receives one message, then returns without waiting for it to be processed. Incoming
        /// messages are therefore handled concurrently, and their processing may finish in a
        /// different order than they arrived.
        /// </summary>
        protected virtual async Task RunReceiveMessageAsync(CancellationToken cancellationToken)
        {
            // Receive Content

            var content = await this.OnReceiveMessageAsync(cancellationToken);

            LoggerContext.Set("RemoteHost", this.HostFullName);

            this.Logger.Trace($"Incoming Enqueue ({this.ReceiveQueue.Count})");

            var receive = ReceiveMessageAsync(content, cancellationToken);
            // The task is added before the continuation is attached, so a task that has already
            // finished is still removed afterwards.
            ReceiveQueue.Add(receive);

            _ = receive.ContinueWith(t => ReceiveQueue.Remove(t));
        }

        /// <summary>
        /// Sends messages one at a time, in the order they were enqueued. A failed send is logged
        /// and skipped. Once the token is cancelled, the catch block rethrows and the loop ends.
        /// </summary>
        protected virtual async Task RunTransmitterAsync(CancellationToken cancellationToken)
        {
            LoggerContext.Set("Transport", this.Transport);
            LoggerContext.Set("Mode", this.IsClient ? "Client" : "Server");
            LoggerContext.Set("Client", this.IsClient ? this.Name : null);
            LoggerContext.Set("Server", this.IsClient ? null : this.Name);
            LoggerContext.Set("LocalEndpoint", this.LocalEndPoint?.ToString());
            LoggerContext.Set("RemoteEndpoint", this.RemoteEndPoint?.ToString());

            while (true)
            {
                try
                {
                    // Send next message.

                    (var item, var json) = await this.SendQueue.DequeueAsync(cancellationToken);

                    LoggerContext.Set("MessageType", item.Type);
                    LoggerContext.Set("Topic", item.Topic);
                    LoggerContext.Set("Subject", item.Subject);
                    LoggerContext.Set("RequestId", item.RequestId);
                    LoggerContext.Set("From", item.From);
                    LoggerContext.Set("To", item.To == null ? null : String.Join(", ", item.To));
                    LoggerContext.Set("RemoteHost", this.HostFullName);

                    this.Logger.Trace($"Outgoing Dequeue ({this.SendQueue.Count}) {item.Type} {item.Topic}.{item.Subject}", json);

                    // Send content.

                    await OnSendMessageAsync(item, json, cancellationToken);
                }
                catch (Exception exception)
                {
                    // On cancellation, throws OperationCanceledException rather than logging,
                    // which ends the transmitter loop.
                    cancellationToken.ThrowIfCancellationRequested();

                    this.Logger.Warning(exception, "Error sending outgoing message");
                }
            }
        }

        /// <summary>
        /// Combines header and content into one string with the converter before passing it to the
        /// subclass's raw send.
        /// </summary>
        protected virtual async Task OnSendMessageAsync(MessageHeader header, String content, CancellationToken cancellationToken)
        {
            var json = Converter.EncodeMessage(header, content);
            await OnSendMessageAsync(json, cancellationToken);
        }

        protected Task WorkerTask
        {
            get;
            set;
        }

        /// <summary>
        /// Returns at once if neither StartServer nor StartClient has been called. Otherwise, it
        /// completes when WorkerAsync has finished its cleanup.
        /// </summary>
        public async Task WaitUntilFinishedAsync()
        {
            if (this.WorkerTask == null)
            {
                return;
            }

            await this.WorkerTask;
        }

        protected virtual Task OnConnectedAsync(CancellationToken cancellationToken)
        {
            // Advertises the current registrations to the new peer. Later updates come from the
            // throttled RegistrationChanged subscription.
            this.OutgoingRegistrations = this.GetRegistrations();

            // Connection filters run on the thread pool without being awaited, so a filter can
            // reject the connection after messages have already started flowing.
            _ = Task.Run(() => this.RunConnectionFiltersAsync(cancellationToken));

            return Task.CompletedTask;
        }

        protected virtual Task OnDisconnectedAsync(CancellationToken cancellationToken)
        {
            ((IMessageBusInternal)this.MessageBus).RemoveTransport(this);

            // Disconnection filters are started without being awaited, so they may still be
            // running after cleanup completes.
            _ = Task.Run(() => this.RunDisconnectionFiltersAsync(cancellationToken));

            // The token here is the caller's token, so a disconnect the caller requested is not
            // reported as a lost connection.
            if (!cancellationToken.IsCancellationRequested)
            {
                this.Logger.Warning(new LoggerDetails(this.RemoteHostPaths), "Lost connection");
            }

            // Clearing goes through the setter, so the bus receives a change event removing every
            // route the peer had announced.
            this.IncomingRegistrations = new HostRegistration[0];

            return Task.CompletedTask;
        }

        /// <summary>
        /// Filters are tried in order. The first one that returns true consumes the message, and
        /// later filters and the bus never see it.
        /// </summary>
        protected virtual async Task<Boolean> RunIncomingMessageFiltersAsync(IncomingMessage message, CancellationToken cancellationToken)
        {
            var filters = ((IMessageBusInternal)this.MessageBus).Filters;
            if (filters != null)
            {
                foreach (var filter in filters)
                {
                    if (await filter.ProcessIncomingMessageAsync(message, cancellationToken))
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        protected virtual async Task RunConnectionFiltersAsync(CancellationToken cancellationToken)
        {
            try
            {
                var filters = ((IMessageBusInternal)this.MessageBus).Filters;
                if (filters != null)
                {
                    foreach (var filter in filters)
                    {
                        // The first filter that returns false disconnects the transport, and the
                        // remaining filters are skipped. Exceptions from filters are swallowed.
                        if (!await filter.ProcessTransportConnectedAsync(this, cancellationToken))
                        {
                            this.Disconnect();
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        protected virtual async Task RunDisconnectionFiltersAsync(CancellationToken cancellationToken)
        {
            try
            {
                var filters = ((IMessageBusInternal)this.MessageBus).Filters;
                if (filters != null)
                {
                    foreach (var filter in filters)
                    {
                        // Every filter is called, but the first exception stops the remaining
                        // filters and is swallowed.
                        await filter.ProcessTransportDisconnectingAsync(this, cancellationToken);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        // Asynchronous Sending and Receiving

        public virtual void SendMessage(MessageHeader header, String content)
        {
            // Only enqueues the message, so it returns before anything is sent. It can be called
            // from any thread, including by other transports forwarding traffic.
            LoggerContext.Set("Transport", this.Transport);
            LoggerContext.Set("Client", this.IsClient ? this.Name : null);
            LoggerContext.Set("Server", this.IsClient ? null : this.Name);
            LoggerContext.Set("MessageType", header.Type);
            LoggerContext.Set("Topic", header.Topic);
            LoggerContext.Set("Subject", header.Subject);
            LoggerContext.Set("RequestId", header.RequestId);
            LoggerContext.Set("From", header.From);
            LoggerContext.Set("To", header.To == null ? null : String.Join(", ", header.To));
            LoggerContext.Set("RemoteHost", this.HostFullName);

            this.Logger.Debug($"Outgoing ({this.SendQueue.Count}) {header.Type} {header.Topic}.{header.Subject}", content);

            this.SendQueue.Enqueue((header, content));
        }

        protected virtual async Task ReceiveMessageAsync(String json, CancellationToken cancellationToken)
        {
            try
            {
                // Decode message and create incoming.

                var header = Converter.DecodeMessage(json, out var content);
                // The received time is taken from the clock service after decoding, not from the
                // message.
                var message = new IncomingMessage(this, ClockService.Now, header, content);

                // Continue.

                await ReceiveMessageAsync(message, cancellationToken);
            }
            catch (Exception exception)
            {
                // A cancellation is rethrown. Any other failure to decode or process is logged,
                // and the receive task completes normally.
                cancellationToken.ThrowIfCancellationRequested();
                
                this.Logger.Warning(exception, "Error processing incoming message");
            }
        }

        /// <summary>
        /// Messages go through up to four stages in order: connection control messages, incoming
        /// filters, and then the bus. Each stage returns early once it has handled the message.
        /// </summary>
        protected virtual async Task ReceiveMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
        {
            try
            {
                // Setup Logging Context.

                LoggerContext.Set("MessageType", message.MessageHeader.Type);
                LoggerContext.Set("Topic", message.MessageHeader.Topic);
                LoggerContext.Set("Subject", message.MessageHeader.Subject);
                LoggerContext.Set("RequestId", message.MessageHeader.RequestId);
                LoggerContext.Set("From", message.MessageHeader.From);
                LoggerContext.Set("To", message.MessageHeader.To == null ? null : String.Join(", ", message.MessageHeader.To));
                LoggerContext.Set("RemoteHost", this.HostFullName);

                this.Logger.Debug($"Incoming ({this.ReceiveQueue.Count}) {message.MessageHeader.Type} {message.MessageHeader.Topic}.{message.MessageHeader.Subject}", message.GetContent());

                // Detect Path Registrations.

                if (message.MessageHeader.Is(ConnectionTopic, RegisterSubject, MessageType.Command))
                {
                    // Register commands are not deduplicated. Every one received replaces the
                    // peer's registrations.
                    this.ProcessIncomingRegistrationCommand(message);

                    return;
                }

                // Detect Connection Queries.

                if (message.MessageHeader.Is(ConnectionTopic, QuerySubject, MessageType.Command))
                {
                    // Process connection query.

                    this.ProcessIncomingQueryCommand(message, cancellationToken);

                    return;
                }

                // Detect Connection Reports.

                if (message.MessageHeader.Is(ConnectionTopic, ReportSubject, MessageType.Command))
                {
                    // Process connection report.

                    this.ProcessIncomingReportCommand(message, cancellationToken);

                    return;
                }

                // Run Incoming Message Filters

                if (await RunIncomingMessageFiltersAsync(message, cancellationToken))
                {
                    // A filter consumed the message, so it is not passed to the bus.
                    return;
                }

                // Process message.

                await ((IMessageBusInternal)this.MessageBus).ProcessIncomingMessageAsync(message, cancellationToken);
            }
            catch (Exception exception)
            {
                // Same handling as the decoding stage: cancellation propagates, and any other
                // error is logged and dropped so that one bad message does not stop the receiver.
                cancellationToken.ThrowIfCancellationRequested();

                this.Logger.Warning(exception, "Incoming message Failed");
            }
        }
    }
}
