/*
 * Runs a message bus host as a restartable background task that keeps a set of transports, the
 * local topic registration, subscriptions and per-subject handlers. Outgoing messages pass through
 * the filters, wait until the host has started, and go to transports chosen per host by lowest
 * route cost; requests subscribe to the private response event before sending and match the reply
 * by RequestId. Incoming messages are checked against a 60-second duplicate window, then handled
 * locally by type and topic and, when other recipients remain, forwarded onward. The work loop
 * starts the listeners and keeps a reconnecting loop per client address group, with a backoff that
 * doubles up to 10 seconds. Transports, subscriptions and the duplicate window are each guarded by
 * a lock on their own collection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Platform.Dns;
using Platform.Dns.Enums;
using Platform.Extensions;
using Platform.Hosting.Tasks;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.Services;
using Platform.Tasks;
using Platform.DependencyInjection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.Logging;
using Platform.MessageBus.Interfaces;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// Message Bus Agent
    /// </summary>
    /// <seealso cref="Platform.Hosting.Tasks.RestartableBackgroundTask" />
    /// <seealso cref="Platform.MessageBus.IMessageBus" />
    [ServiceAlias(typeof(IMessageBus))]
    public abstract class MessageBusHost : RestartableBackgroundTask, IMessageBusInternal, IMessageBus, IMessageBusVirtual
    {
        /// <summary>
        /// Used only by IsDuplicate to stamp and expire duplicate-filter entries.
        /// </summary>
        private readonly IClockService ClockService;

        private readonly IMessageBusConverter MessageConverter;

        private readonly IServiceScopeFactory ScopeFactory;
        /// <summary>
        /// Resolved once at construction and asked in order for every outgoing message; the first
        /// filter that returns true consumes the message.
        /// </summary>
        private readonly IMessageBusFilter[] Filters;
        /// <summary>
        /// Optional: resolved with GetService, so it can be null, and then "dns:" and "mdns:"
        /// client addresses fail with NotSupportedException.
        /// </summary>
        private readonly IDnsClient DnsClient;
        private readonly IMessageBusFactory MessageBusFactory;
        
        /// <summary>
        /// Guarded by a lock on the list itself; every reader copies what it needs into an array
        /// while holding that lock.
        /// </summary>
        private readonly List<IMessageBusTransport> Transports;

        /// <summary>
        /// Maps "From:RequestId" to the time the entry expires; guarded by a lock on the dictionary
        /// itself.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> DuplicateFilter;
        /// <summary>
        /// Keyed by "From Topic Subject name", the same key AddSubscription and RemoveSubscription
        /// build; guarded by a lock on the dictionary.
        /// </summary>
        private readonly Dictionary<string, SubscriptionInfo> Subscriptions;
        /// <summary>
        /// Keyed by "Type.Topic.Subject", the key built both by AddSubjectHandler and by
        /// DispatchIncomingMessageAsync.
        /// </summary>
        private readonly Dictionary<string, SubjectHandlerDelegate> Dispatchers;

        /// <summary>
        /// Serializes SetLocalTopics, so the two local topic maps and Registration are rebuilt
        /// together.
        /// </summary>
        private readonly object RegistrationLock = new object();

        /// <summary>
        /// Topic name mapped to its version; filled only by SetLocalTopics and read by
        /// GetLocalRegistration.
        /// </summary>
        private readonly Dictionary<string, string> LocalSlaveTopics;
        private readonly Dictionary<string, string> LocalMasterTopics;
        
        public MessageBusHost()
        {
            // Every dependency comes from the inherited ServiceProvider, so it must already be
            // usable when the constructor runs.
            MessageBusFactory = ServiceProvider.GetRequiredService<IMessageBusFactory>();
            MessageConverter = ServiceProvider.GetRequiredService<IMessageBusConverter>();
            ScopeFactory = ServiceProvider.GetRequiredService<IServiceScopeFactory>();
            Filters = ServiceProvider.GetServices<IMessageBusFilter>().ToArray();
            ClockService = ServiceProvider.GetRequiredService<IClockService>();
            DnsClient = ServiceProvider.GetService<IDnsClient>();
            
            Transports = new List<IMessageBusTransport>();

            DuplicateFilter = new Dictionary<string, DateTimeOffset>();

            LocalMasterTopics = new Dictionary<string, string>();
            LocalSlaveTopics = new Dictionary<string, string>();

            Subscriptions = new Dictionary<string, SubscriptionInfo>();
            Dispatchers = new Dictionary<string, SubjectHandlerDelegate>();

            var opts = ServiceProvider.GetRequiredService<IOptionsMonitor<MessageBusOptions>>();
            // Writes the backing field directly, so the setter's comparison and its Restart call
            // do not run during construction.
            _Options = opts.CurrentValue;
            // Each later change goes through the Options setter, which restarts the task only when
            // the new options are not IsLike the old ones.
            opts.OnChange((o, _) => { Options = o; });
            
            // Also recomputed in OnStartAsync, so a restart after an options change picks up a new
            // host name.
            HostFullName = Options.GetHostFullName();

            // Builds the first Registration from the virtual topic properties and runs
            // OnRegistrationChanged with it.
            SetLocalTopics(AvailableLocalSlaveTopics, AvailableLocalMasterTopics);
        }

        /// <summary>
        /// Builds a fresh snapshot of the local topic maps as TopicInfo arrays; the maps themselves
        /// are not exposed.
        /// </summary>
        private HostRegistration GetLocalRegistration()
        {
            return new HostRegistration
            {
                HostFullName = HostFullName,
                SlaveTopics = LocalSlaveTopics.Select(s => new TopicInfo
                {
                    Name = s.Key,
                    Version = s.Value
                }).ToArray(),
                MasterTopics = LocalMasterTopics.Select(s => new TopicInfo
                {
                    Name = s.Key,
                    Version = s.Value
                }).ToArray(),
            };
        }

        /// <summary>
        /// Replaces Registration with a fresh snapshot and wraps the old and new values as a single
        /// change for this host. On the first call, from the constructor, OldRegistration is null.
        /// </summary>
        private TransportRegistrationChange UpdateLocalRegistrationAndGetChanges()
        {
            var change = new HostRegistrationChange
            {
                HostFullName = HostFullName,
                OldRegistration = Registration,
                NewRegistration = Registration = GetLocalRegistration()
            };
            return new TransportRegistrationChange
            {
                Changes = new[] { change }
            };
        }

        public string HostFullName { get; private set; }

        protected HostRegistration Registration { get; private set; }

        /// <summary>
        /// Private: only the request methods subscribe, and ProcessIncomingMessageAsync raises it
        /// for responses to topics this host masters.
        /// </summary>
        private event AsyncEventHandler<IncomingMessage> IncomingResponse;
        
        public event AsyncEventHandler<IncomingMessage> IncomingReport;
        public event AsyncEventHandler<IncomingMessage> IncomingMessages;
        public event AsyncEventHandler<OutgoingMessage> OutgoingMessages;
        public event AsyncEventHandler<TransportRegistrationChange> RegistrationChanged;

        private MessageBusOptions _Options;
        /// <summary>
        /// Setting a value that is not IsLike the current one restarts the task, which recomputes
        /// the host name and the registration.
        /// </summary>
        public MessageBusOptions Options
        {
            get => _Options;
            set
            {
                var old = _Options;
                _Options = value;
                if (!old.IsLike(Options))
                    Restart();
            }
        }
        
        /// <summary>
        /// A null name maps to an empty string, so header From "A", Topic "T", Subject "S" gives
        /// the key "A T S " and replaces any earlier subscription stored under that key.
        /// </summary>
        public void AddSubscription(MessageHeader header, string name = null, object data = null)
        {
            lock (Subscriptions)
            {
                var key = $"{header.From} {header.Topic} {header.Subject} {name??""}";
                Subscriptions[key] = new SubscriptionInfo
                {
                    HostFullName = header.From,
                    TopicName = header.Topic,
                    SubjectName = header.Subject,
                    SubscriptionKey = name,
                    Data = data,
                };
            }
        }

        /// <summary>
        /// Builds the same key as AddSubscription; removing a key that is not present has no
        /// effect.
        /// </summary>
        public void RemoveSubscription(MessageHeader header, string name = null)
        {
            lock (Subscriptions)
            {
                var key = $"{header.From} {header.Topic} {header.Subject} {name??""}";
                Subscriptions.Remove(key);
            }
        }

        /// <summary>
        /// Returns a copy taken under the lock, so callers can enumerate it while subscriptions
        /// change.
        /// </summary>
        public SubscriptionInfo[] GetSubscriptions(Func<SubscriptionInfo, bool> selection = null)
        {
            lock (Subscriptions)
            {
                return selection == null
                    ? Subscriptions.Values.ToArray()
                    : Subscriptions.Values.Where(selection).ToArray();
            }
        }

        /// <summary>
        /// For each master topic a host dropped, checks whether any transport still carries a
        /// registration from that host with that topic; only when none does are that host's
        /// subscriptions for the topic removed. RegistrationChanged is raised afterwards in every
        /// case.
        /// </summary>
        protected virtual void OnRegistrationChanged(TransportRegistrationChange changes)
        {
            foreach (var change in changes.Changes)
            {
                foreach (var removed in change.RemovedMasterTopics)
                {
                    var hostFullName = change.HostFullName;
                    var topicName = removed.Name;

                    // Example: if host B drops topic T on one transport but another transport
                    // still has B registered with master topic T, the subscriptions for B and T
                    // are kept.
                    var stillAvailable = GetTransports(t => t.IncomingRegistrations.Any(r =>
                        r.HostFullName == hostFullName && r.HasMasterTopic(topicName)));
                    
                    if (!stillAvailable.Any())
                    {
                        lock (Subscriptions)
                        {
                            foreach (var subscription in Subscriptions.Where(s => s.Value.HostFullName == hostFullName && s.Value.TopicName == topicName).ToArray())
                            {
                                Subscriptions.Remove(subscription.Key);
                            }
                        }
                    }
                }
            }

            // The task returned by InvokeAsync is not awaited, so this method returns without
            // waiting for the handlers.
            RegistrationChanged?.InvokeAsync(this, changes, default);
        }

        #region Transports

        IMessageBusFilter[] IMessageBusInternal.Filters => Filters;
        IMessageBusFactory IMessageBusInternal.Factory => MessageBusFactory;
        
        void IMessageBusInternal.RaiseRegistrationChanges(TransportRegistrationChange changes) => OnRegistrationChanged(changes);
        
        void IMessageBusInternal.AddTransport(IMessageBusTransport transport)
        {
            lock (Transports)
            {
                Transports.Add(transport);
            }
        }

        void IMessageBusInternal.RemoveTransport(IMessageBusTransport transport)
        {
            lock (Transports)
            {
                Transports.Remove(transport);
            }
        }

        /// <summary>
        /// The selector and the creator both run while the Transports lock is held; the creator is
        /// called only when no existing transport matches.
        /// </summary>
        IMessageBusTransport IMessageBusVirtual.GetOrCreateTransport(Func<IMessageBusTransport, bool> selector, Func<IMessageBusTransport> creator)
        {
            lock (Transports)
            {
                return Transports.AsEnumerable()
                    .FirstOrDefault(selector)
                    ?? creator();
            }
        }
        
        /// <summary>
        /// One entry per transport with its incoming registrations, followed by a final entry with
        /// no transport that holds this host's own registration.
        /// </summary>
        public TransportRegistrations[] GetRegistrations()
        {
            var result = GetTransports()
                .Select(t => new TransportRegistrations { Transport = t, Registrations = t.IncomingRegistrations })
                .ToList();
            result.Add(new TransportRegistrations { Registrations = new[] { GetLocalRegistration() } });
            return result.ToArray();
        }
        #endregion Transports

        #region Subject Sets

        /// <summary>
        /// Gets the available local master topics.
        /// </summary>
        public virtual TopicInfo[] AvailableLocalMasterTopics { get; }

        /// <summary>
        /// Gets the available local slave topics.
        /// </summary>
        public virtual TopicInfo[] AvailableLocalSlaveTopics { get; }

        /// <summary>
        /// Sets the local subject sets.
        /// </summary>
        /// <param name="slave">The slave.</param>
        /// <param name="master">The master.</param>
        public void SetLocalTopics(TopicInfo[] slave, TopicInfo[] master)
        {
            Logger.Debug("Change Local Topics", (slave, master).AsString());
            
            TransportRegistrationChange change = null;

            // Clearing the maps, refilling them and swapping Registration happen under one lock,
            // so a concurrent call cannot interleave its topics with these.
            lock (RegistrationLock)
            {
                // A null argument leaves that set empty; when names repeat, the last version wins.
                LocalSlaveTopics.Clear();
                LocalMasterTopics.Clear();
                
                if (slave != null)
                    foreach (var s in slave)
                        LocalSlaveTopics[s.Name] = s.Version;

                if (master != null)
                    foreach (var m in master)
                        LocalMasterTopics[m.Name] = m.Version;

                change = UpdateLocalRegistrationAndGetChanges();
            }

            // Raised after the lock is released, so handlers that call back into this host do not
            // run while RegistrationLock is held.
            OnRegistrationChanged(change);
        }
        #endregion Subject Sets

        #region Network Sockets

        /// <summary>
        /// Returns a snapshot taken under the lock; with no selection it returns every transport.
        /// </summary>
        public IMessageBusTransport[] GetTransports(Func<IMessageBusTransport, bool> selection = null)
        {
            lock (Transports)
            {
                var query = Transports.AsEnumerable();
                if (selection != null)
                    query = query.Where(selection);
                return query.ToArray();
            }
        }
        
        /// <summary>
        /// Returns the transports that match the selection, waiting for a registration change if
        /// none match yet. TimeoutCancellationSource combines the timeout with the caller's token.
        /// </summary>
        public async Task<IMessageBusTransport[]> WaitForTransportAsync(Func<IMessageBusTransport, bool> selection, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            using var cancel = new TimeoutCancellationSource(timeout, cancellationToken);
            return await cancel.ExecuteAsync(async (c) =>
            {
                // Built before the current state is checked, so a registration change that arrives
                // between the check and the wait is still seen; each change re-runs the selection,
                // and the first non-empty result completes the wait.
                var first = Event.ToAsyncEnumerable<TransportRegistrationChange>(h => RegistrationChanged += h, h => RegistrationChanged -= h, c)
                    .Select(t => GetTransports(selection))
                    .Where(t => t.Length != 0)
                    .FirstAsync(c);

                var current = GetTransports(selection);
                if (current.Length != 0)
                    return current;

                return await first;
            });
        }

        /// <summary>
        /// Picks destinations for a header. Registrations with no route are skipped, each
        /// destination host keeps only its cheapest route, and hosts are ordered by cost. A request
        /// keeps only the cheapest host, and the result is grouped by transport. Example: host B
        /// via T1 at cost 3 and via T2 at cost 1, host C via T1 at cost 2: an event goes to T2 for
        /// [B] and T1 for [C], while a request goes to T2 for [B] only.
        /// </summary>
        protected TransportDestinations[] GetTransports(MessageHeader header)
        {
            lock (Transports)
            {
                var connections = Transports.SelectMany(t => t.GetRegistrations(header).Where(r => r.GetRoute() != null).Select(r => new
                    {
                        Transport = t,
                        Registration = r
                    }))
                    .GroupBy(t => t.Registration.HostFullName)
                    .Select(t => t.OrderBy(r => r.Registration.GetRoute().Cost).FirstOrDefault())
                    .OrderBy(t => t.Registration.GetRoute().Cost)
                    .AsEnumerable();

                // A request goes to exactly one host, the cheapest one overall, so only one reply
                // is expected.
                if (header.Type == MessageType.Request)
                {
                    connections = connections.Take(1);
                }

                return connections
                    .GroupBy(t => t.Transport)
                    .Select(t => new TransportDestinations
                    {
                        Transport = t.Key,
                        To = t.Select(r => r.Registration.HostFullName).ToArray()
                    })
                    .ToArray();
            }
        }

        /// <summary>
        /// Same subscribe-then-check pattern as the selection overload, but destinations are
        /// computed from the header, so it completes once at least one host is routable.
        /// </summary>
        protected async Task<TransportDestinations[]> WaitForTransportAsync(MessageHeader header, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            using var cancel = new TimeoutCancellationSource(timeout, cancellationToken);
            return await cancel.ExecuteAsync(async (c) =>
            {
                var first = Event.ToAsyncEnumerable<TransportRegistrationChange>(h => RegistrationChanged += h, h => RegistrationChanged -= h, c)
                    .Select(t => GetTransports(header))
                    .Where(t => t.Length != 0)
                    .FirstAsync(c);

                var current = GetTransports(header);
                if (current.Length != 0)
                    return current;

                return await first;
            });
        }

        /// <summary>
        /// A timeout is turned into InvalidOperationException("No available transports");
        /// cancellation and other errors pass through unchanged.
        /// </summary>
        private async Task<TransportDestinations[]> InternalWaitForTransportAsync(MessageHeader header, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            try
            {
                return await WaitForTransportAsync(header, timeout, cancellationToken);
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException("No available transports");
            }
        }
        
        /// <summary>
        /// Waits until the given transport has at least one registration matching the message
        /// header, for example before a reply is sent back on the transport that carried the
        /// request.
        /// </summary>
        private async Task InternalWaitForTransportAsync(IMessageBusTransport transport, IMessage message, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            try
            {
                using var cancel = new TimeoutCancellationSource(timeout, cancellationToken);
                await cancel.ExecuteAsync(async (c) =>
                {
                    var first = Event.ToAsyncEnumerable<TransportRegistrationChange>(h => RegistrationChanged += h, h => RegistrationChanged -= h, c)
                        .Where(r => transport.GetRegistrations(message.Header).Any())
                        .FirstAsync(c);

                    if (transport.GetRegistrations(message.Header).Any())
                        return;

                    await first;
                });
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException("No available transports");
            }
        }
        #endregion

        #region Tasks

        /// <summary>
        /// Recomputes the host name and the registration from the current options on every start,
        /// so a restart caused by an options change takes effect.
        /// </summary>
        protected override async Task OnStartAsync(CancellationToken cancellationToken)
        {
            HostFullName = Options.GetHostFullName();

            Registration = GetLocalRegistration();

            await base.OnStartAsync(cancellationToken);
        }
        
        /// <summary>
        /// Starts the listeners when server addresses are configured, then runs every configured
        /// client until all of them end. It then waits for the listeners and the transports to
        /// finish, ignoring their errors, and finally rethrows the first client error with its
        /// original stack.
        /// </summary>
        protected override async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            Logger.Debug("Starting Message Bus", Registration.ToString());
			
            // Read once, so this whole run uses a single set of options even if they change while
            // it runs.
            var options = Options;

            var listeners = ServiceProvider.GetServices<IMessageBusListener>().ToArray();
            if (options.Server != null)
            {
                var addresses = options.Server?.Addresses;
                if (addresses != null && addresses.Length != 0)
                {
                    // Awaits the ListenAsync calls; the listeners' completion is awaited later
                    // through WaitUntilFinishedAsync.
                    await Task.WhenAll(listeners
                            .Select(l => l.ListenAsync(this, addresses, options.Server.Cost, cancellationToken))
                            .ToList());
                }
            }

            object err = null;
            try
            {
                // With no Clients configured, this completes at once and the method goes on to
                // wait for the listeners.
                var clients = options.Clients ?? new Dictionary<string, MessageBusOptionsClient>();
                await Task.WhenAll(clients
                    .Select(c => RunClientAsync(c.Key, c.Value, cancellationToken))
                    .ToList());
            }
            catch (Exception e)
            {
                err = e;
            }

            try
            {
                Logger.Trace($"Waiting for {listeners.Length} Listeners to finish");
                // Errors while waiting for listeners and transports are ignored; only the client
                // error from above is rethrown.
                await Task.WhenAll(listeners.Select(l => l.WaitUntilFinishedAsync()).ToList());
            }
            catch (Exception)
            {
            }

            try
            {
                var transports = GetTransports();
                Logger.Trace($"Waiting for {transports.Length} Transports to finish");
                await Task.WhenAll(transports.Select(t => t.WaitUntilFinishedAsync()).ToList());
            }
            catch (Exception)
            {
            }

            // ExceptionDispatchInfo rethrows the captured exception with the stack trace it had
            // when it was first thrown.
            if (err != null)
            {
                var e = err as Exception;
                if (e != null)
                    ExceptionDispatchInfo.Capture(e).Throw();
                else
                    throw (System.Exception)err;
            }
        }

        /// <summary>
        /// Runs one reconnect loop per non-empty address group of a client and returns at once when
        /// the client has no addresses. After the groups end, it waits for every connector to
        /// finish before rethrowing a group error.
        /// </summary>
        private async Task RunClientAsync(string name, MessageBusOptionsClient options, CancellationToken cancellationToken)
        {
            var addresses = options.Addresses;
            if (addresses == null || addresses.Length == 0)
                return;

            var connectors = ServiceProvider.GetServices<IMessageBusConnector>().ToArray();
            
            object err = null;
            try
            {
                // Null or empty groups get no loop; each remaining group connects on its own.
                var all = Task.WhenAll(addresses
                    .Where(group => group != null && group.Length != 0)
                    .Select(group => RunClientGroupAsync(name, options, group, connectors, cancellationToken))
                    .ToArray());
                await all;
            }
            catch (Exception e)
            {
                err = e;
            }

            try
            {
                await Task.WhenAll(connectors.Select(c => c.WaitUntilFinishedAsync()).ToList());
            }
            catch (Exception)
            {
            }
            
            if (err != null)
            {
                var e = err as Exception;
                if (e != null)
                    ExceptionDispatchInfo.Capture(e).Throw();
                else
                    throw (System.Exception)err;
            }
        }
        
        /// <summary>
        /// Endless reconnect loop for one address group; it ends only when the token cancels. Each
        /// pass walks the addresses in order, expands "dns:" and "mdns:" entries in place, and
        /// keeps the first address that yields a transport. Once connected it waits for that
        /// transport to finish, then starts over.
        /// </summary>
        private async Task RunClientGroupAsync(string name, MessageBusOptionsClient options, string[] group, IMessageBusConnector[] connectors, CancellationToken cancellationToken)
        {
            // Backoff between passes: 100, 200, 400 and so on up to 6400 ms, then capped at 10000
            // ms; a successful connection resets it to 100.
            int delayMS = 100;
            
            while (true)
            {
                List<Exception> errors = null;
                IMessageBusTransport transport = null;

                // A fresh copy of the group on each pass, so DNS expansion never changes the
                // configured array and every pass resolves again.
                var list = new List<string>(group);
                
                var i = 0;
                while (i < list.Count)
                {
                    var address = list[i];

                    try
                    {
                        if (address.StartsWith("dns:"))
                        {
                            if (DnsClient == null)
                                throw new NotSupportedException("Dns Client is not supported in this application");
                            
                            // Example: "dns:bus" becomes the service query "bus._dmb._tcp". The
                            // resolved URLs replace the entry at the same index and continue skips
                            // i++, so the first resolved URL is tried next; an empty result simply
                            // removes the entry.
                            var addresses = await DnsClient.ResolveServiceUrlsAsync(address.Substring(4) + "._dmb._tcp", cancellationToken:cancellationToken);
                            list.RemoveAt(i);
                            list.InsertRange(i, addresses);
                            continue;
                        }
                        
                        if (address.StartsWith("mdns:"))
                        {
                            if (DnsClient == null)
                                throw new NotSupportedException("Multicast Dns Client is not supported in this application");
                            
                            // The lookup timeout is taken from the text after the first colon that
                            // follows the service name. If that text does not parse, the timeout is
                            // zero.
                            var service = address.Substring(5);
                            // Without a colon, the whole text after "mdns:" is the service name
                            // and the timeout stays zero.
                            var separator = service.IndexOf(':');
                            var timeout = separator < 0 ? TimeSpan.Zero : service.Substring(separator + 1).ToTimeSpan(TimeSpan.Zero).Value;
                            if (separator >= 0) service = service.Substring(0, separator);
                            var addresses = await DnsClient.ResolveServiceUrlsAsync(service + "._dmb._tcp", DnsProtocol.Multicast, timeout, cancellationToken);
                            list.RemoveAt(i);
                            list.InsertRange(i, addresses);
                            continue;
                        }

                        // Advanced before connecting, so when the connection attempt throws, the
                        // next pass of the inner loop moves on to the following address.
                        i++;
                        transport = await RunClientConnectorsAsync(name, options, address, connectors, cancellationToken);
                        if (transport != null)
                            break;
                    }
                    catch (Exception e)
                    {
                        // Cancellation escapes the loop instead of being collected as a connection
                        // error.
                        cancellationToken.ThrowIfCancellationRequested();
                        (errors ??= new List<Exception>()).Add(e);

                        // A failed lookup has not advanced i yet, so it is advanced here;
                        // otherwise the same unresolvable entry would be retried forever within
                        // this pass.
                        if (address.StartsWith("dns:") || address.StartsWith("mdns:"))
                            i++;
                    }
                }
                
                try
                {
                    // Errors from earlier addresses in this pass are discarded once a transport is
                    // connected.
                    if (transport != null)
                    {
                        errors = null;
                        delayMS = 100;
                        await transport.WaitUntilFinishedAsync();
                    }
                    // Thrown only to be caught just below and logged.
                    if (errors != null)
                        throw new AggregateException("Client connection failed", errors);
                }
                catch (Exception e)
                {
                    // Warns only while the delay is still 100 ms: the first failed pass after the
                    // loop starts, or an exception while waiting on a connected transport. Later
                    // failures are retried quietly.
                    if (delayMS == 100)
                        Logger.Warning(e, "Client connection failed");
                }

                // With the token cancelled, Task.Delay throws, which is how this loop ends.
                await Task.Delay(delayMS, cancellationToken);
                delayMS = Math.Min(delayMS + delayMS, 10 * 1000);
            }
        }

        /// <summary>
        /// Tries each connector in order for one address and returns the first non-null transport.
        /// When every connector returns null it returns null; when any of them threw, the collected
        /// errors are thrown together as an AggregateException.
        /// </summary>
        private async Task<IMessageBusTransport> RunClientConnectorsAsync(string name, MessageBusOptionsClient options, string address, IMessageBusConnector[] connectors, CancellationToken cancellationToken)
        {
            List<Exception> errors = null;

            foreach (var connector in connectors)
            {
                cancellationToken.ThrowIfCancellationRequested();

                try
                {
                    var connection = await connector.ConnectAsync(this, address, name, options.Cost, cancellationToken);
                    if (connection != null)
                        return connection;
                }
                catch (Exception e)
                {
                    // Cancellation is rethrown rather than treated as one connector's failure.
                    cancellationToken.ThrowIfCancellationRequested();
                    (errors ??= new List<Exception>()).Add(e);
                }
            }

            return (errors?.Count ?? 0) != 0
                ? throw new AggregateException("Client connection failed", errors)
                : null;
        }

        /// <summary>
        /// Sends a "Connection"/"Query" command with no recipients straight to every transport,
        /// skipping the filters, the start wait and per-host routing.
        /// </summary>
        public void RequestReport()
        {
            var message = MessageBusFactory.CreateCommand(HostFullName, null, "Connection", "Query");
            SendMessage(GetTransports(), message);
        }
        #endregion

        #region Outgoing
        /// <summary>
        /// Offers the message to each filter in order; the first filter that returns true stops the
        /// loop and makes this return false, so later filters and OutgoingMessages are not reached.
        /// New messages pass a null request, while responses pass the response itself.
        /// </summary>
        private async Task<bool> OnOutgoingMessage(IMessage message, IMessage request, CancellationToken cancellationToken)
        {
            var processed = new OutgoingMessage { Message = message, Request = request };
            foreach (var f in Filters)
            {
                if (await f.ProcessOutgoingMessageAsync(processed, cancellationToken))
                {
                    return false;
                }
            }

            OutgoingMessages?.Invoke(this, processed, cancellationToken);

            return true;
        }
        #endregion

        #region Command
        /// <summary>
        /// Sends the command asynchronous.
        /// </summary>
        /// <param name="to">To.</param>
        /// <param name="topic">Subject Set.</param>
        /// <param name="subject">Subject.</param>
        /// <param name="cancellationToken">Cancellation Token.</param>
        /// <returns></returns>
        public async Task SendCommandAsync(string[] to, string topic, string subject, CancellationToken cancellationToken)
        {
            // Commands and notifications go through SendMessageAsync: when no host is routable the
            // message is silently not sent, unlike requests, which wait for a transport.
            await SendMessageAsync(MessageBusFactory.CreateCommand(HostFullName, to, topic, subject), cancellationToken);
        }

        public async Task SendCommandAsync<T>(string[] to, string topic, string subject, T content, CancellationToken cancellationToken)
        {
            await SendMessageAsync(MessageBusFactory.CreateCommand(HostFullName, to, topic, subject, content), cancellationToken);
        }

        public async Task SendNotificationAsync(string[] to, string topic, string subject, CancellationToken cancellationToken)
        {
            await SendMessageAsync(MessageBusFactory.CreateEvent(HostFullName, to, topic, subject), cancellationToken);
        }

        public async Task SendNotificationAsync<T>(string[] to, string topic, string subject, T content, CancellationToken cancellationToken)
        {
            await SendMessageAsync(MessageBusFactory.CreateEvent(HostFullName, to, topic, subject, content), cancellationToken);
        }
        #endregion Command

        #region Request
        /// <summary>
        /// The timeout from Options.GetRequestTimeout is used twice, once for the transport wait
        /// and again for the reply, so with a 10-second timeout the call can take up to about 20
        /// seconds. A message consumed by a filter completes without sending.
        /// </summary>
        public async Task GetResponseAsync(string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            try
            {
                var request = MessageBusFactory.CreateRequest(HostFullName, to, topic, subject);
                if (await OnOutgoingMessage(request, null, cancellationToken))
                {
                    await IsStarted.WaitAsync(cancellationToken);
                    
                    timeout = Options.GetRequestTimeout(timeout);
                    
                    var transports = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);
                    
                    using var cancel = new TimeoutCancellationSource(timeout, cancellationToken);

                    await cancel.ExecuteAsync(async (c) =>
                    {
                        // The reply sequence is created before SendMessage runs, so a reply that
                        // arrives quickly after sending is still captured; replies are matched on
                        // this request's RequestId.
                        var response = Event
                            .ToAsyncEnumerable<IncomingMessage>(h => IncomingResponse += h, h => IncomingResponse -= h, c)
                            .Where((m) => m.MessageHeader.IsResponse(request.Header.RequestId))
                            .ThrowOnErrorResponse(cancellationToken)
                            .FirstAsync(c);

                        SendMessage(transports, request);

                        await response;
                    });
                }
            }
            catch (Exception e)
            {
                // Every failure, including "No available transports" and timeouts, is logged and
                // then rethrown to the caller.
                Logger.Warning(e, "Get Response Failed");
                throw;
            }
        }

        public async Task GetResponseAsync<T>(string to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            try
            {
                var request = MessageBusFactory.CreateRequest(HostFullName, to, topic, subject, content);

                if (await OnOutgoingMessage(request, null, cancellationToken))
                {
                    await IsStarted.WaitAsync(cancellationToken);
                    
                    timeout = Options.GetRequestTimeout(timeout);
                    
                    var transports = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);
                    
                    using var cancel = new TimeoutCancellationSource(timeout, cancellationToken);

                    await cancel.ExecuteAsync(async (c) =>
                    {
                        var response = Event
                            .ToAsyncEnumerable<IncomingMessage>(h => IncomingResponse += h, h => IncomingResponse -= h, c)
                            .Where((m) => m.MessageHeader.IsResponse(request.Header.RequestId))
                            .ThrowOnErrorResponse(cancellationToken)
                            .FirstAsync(c);

                        SendMessage(transports, request);

                        await response;
                    });
                }
            }
            catch (Exception e)
            {
                Logger.Warning(e, $"Get Response Failed for {topic}:{subject}");
                throw;
            }
        }
        
        public async Task<R> GetResponseAsync<R>(string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            try
            {
                var request = MessageBusFactory.CreateRequest(HostFullName, to, topic, subject);
                // When a filter consumes the request, nothing is sent and default(R) is returned.
                if (!await OnOutgoingMessage(request, null, cancellationToken)) return default;

                await IsStarted.WaitAsync(cancellationToken);
                
                timeout = Options.GetRequestTimeout(timeout);
                
                var transports = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);
                
                using var cancel = new TimeoutCancellationSource(timeout, cancellationToken);

                return await cancel.ExecuteAsync(async (c) =>
                {
                    var response = Event
                        .ToAsyncEnumerable<IncomingMessage>(h => IncomingResponse += h, h => IncomingResponse -= h, c)
                        .Where((m) => m.MessageHeader.IsResponse(request.Header.RequestId))
                        .ThrowOnErrorResponse(cancellationToken)
                        .Select(m => m.GetContent<R>())
                        .FirstAsync(c);

                    SendMessage(transports, request);

                    return await response;
                });
            }
            catch (Exception e)
            {
                Logger.Warning(e, $"Get Response Failed for {topic}:{subject}");
                throw;
            }
        }
        
        public async Task<R> GetResponseAsync<T, R>(string to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken)
        {
            try
            {
                var request = MessageBusFactory.CreateRequest(HostFullName, to, topic, subject, content);

                // Puts the request's header fields into the logging context; To is joined with ",
                // " and stays null when there are no recipients.
                LoggerContext.Set("MessageType", request.Header.Type);
                LoggerContext.Set(nameof(MessageHeader.Topic), request.Header.Topic);
                LoggerContext.Set(nameof(MessageHeader.Subject), request.Header.Subject);
                LoggerContext.Set(nameof(MessageHeader.RequestId), request.Header.RequestId);
                LoggerContext.Set(nameof(MessageHeader.From), request.Header.From);
                LoggerContext.Set(nameof(MessageHeader.To), request.Header.To == null ? null : String.Join(", ", request.Header.To));

                if (!await OnOutgoingMessage(request, null, cancellationToken)) return default;

                await IsStarted.WaitAsync(cancellationToken);
                
                timeout = Options.GetRequestTimeout(timeout);
                
                var transports = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);
                
                using var cancel = new TimeoutCancellationSource(timeout, cancellationToken);

                return await cancel.ExecuteAsync(async (c) =>
                {
                    var response = Event
                        .ToAsyncEnumerable<IncomingMessage>(h => IncomingResponse += h, h => IncomingResponse -= h, c)
                        .Where((m) => m.MessageHeader.IsResponse(request.Header.RequestId))
                        .ThrowOnErrorResponse(cancellationToken)
                        .Select(m => m.GetContent<R>())
                        .FirstAsync(c);

                    SendMessage(transports, request);

                    return await response;
                });
            }
            catch (Exception e)
            {
                Logger.Warning(e, $"Get Response Failed for {topic}:{subject}");
                throw;
            }
        }
        
        /// <summary>
        /// The reply goes back on the transport the request arrived on rather than being routed by
        /// header, after waiting up to 5 seconds for that transport to carry a matching
        /// registration.
        /// </summary>
        public async Task SendResponseAsync(IncomingMessage request, CancellationToken cancellationToken)
        {
            var message = MessageBusFactory.CreateResponse(HostFullName, request.MessageHeader);
            if (!await OnOutgoingMessage(message, message, cancellationToken))
                return;
            
            await InternalWaitForTransportAsync(request.Transport, message, TimeSpan.FromSeconds(5), cancellationToken);

            SendMessage(request.Transport, message);
        }
        
        public async Task SendResponseAsync<T>(IncomingMessage request, T content, CancellationToken cancellationToken)
        {
            var message = MessageBusFactory.CreateResponse(HostFullName, request.MessageHeader, content);
            if (!await OnOutgoingMessage(message, message, cancellationToken))
                return;
            
            await InternalWaitForTransportAsync(request.Transport, message, TimeSpan.FromSeconds(5), cancellationToken);

            SendMessage(request.Transport, message);
        }

        /// <summary>
        /// The exception's message and type name go into the response header; with a null exception
        /// both are null.
        /// </summary>
        public async Task SendErrorResponseAsync(IncomingMessage request, string code, Exception ex, CancellationToken cancellationToken)
        {
            var message = MessageBusFactory.CreateResponse(HostFullName, request.MessageHeader);
            message.Header.ErrorMessage = ex?.Message;
            message.Header.ErrorType = ex?.GetType().Name;
            message.Header.ErrorCode = code;
            // The filter result is ignored here, so an error response is sent even when a filter
            // would consume it.
            await OnOutgoingMessage(message, message, cancellationToken);

            await InternalWaitForTransportAsync(request.Transport, message, TimeSpan.FromSeconds(5), cancellationToken);
            
            SendMessage(request.Transport, message);
        }
        #endregion Request

        #region Send

        /// <summary>
        /// Routes by header after the start wait; an empty destination list means nothing is sent.
        /// </summary>
        private async Task SendMessageAsync(Message message, CancellationToken cancellationToken)
        {
            if (!await OnOutgoingMessage(message, null, cancellationToken))
                return;

            await IsStarted.WaitAsync(cancellationToken);
            
            var targets = GetTransports(message.Header);
            
            SendMessage(targets, message);
        }

        private async Task SendMessageAsync<T>(Message<T> message, CancellationToken cancellationToken)
        {
            if (!await OnOutgoingMessage(message, null, cancellationToken))
                return;
            
            await IsStarted.WaitAsync(cancellationToken);

            var transports = GetTransports(message.Header);
            
            SendMessage(transports, message);
        }
        
        /// <summary>
        /// Each transport gets a copy of the message redirected to only the hosts chosen for that
        /// transport.
        /// </summary>
        private void SendMessage(TransportDestinations[] targets, Message message)
        {
            targets.ForEach(t => SendMessage(t.Transport, message.Redirect(t.To)));
        }

        private void SendMessage(TransportDestinations[] targets, MessageHeader header, string content)
        {
            targets.ForEach(t => SendMessage(t.Transport, header.Redirect(t.To), content));
        }

        private void SendMessage<T>(TransportDestinations[] targets, Message<T> message)
        {
            targets.ForEach(t => SendMessage(t.Transport, message.Redirect(t.To)));
        }
        
        private void SendMessage(IMessageBusTransport transport, Message message)
        {
            SendMessage(transport, message.Header, null);
        }

        /// <summary>
        /// Typed content is encoded by MessageConverter on each call, while untyped messages are
        /// sent with null content.
        /// </summary>
        private void SendMessage<T>(IMessageBusTransport transport, Message<T> message)
        {
            SendMessage(transport, message.Header, MessageConverter.EncodeContent(message.Content));
        }

        private void SendMessage(IMessageBusTransport transport, MessageHeader header, string content)
        {
            SendMessage(new[] { transport }, header, content);
        }
        
        private void SendMessage(IEnumerable<IMessageBusTransport> transports, Message message)
        {
            SendMessage(transports, message.Header, null);
        }

        private void SendMessage<T>(IEnumerable<IMessageBusTransport> transports, Message<T> message)
        {
            SendMessage(transports, message.Header, MessageConverter.EncodeContent(message.Content));
        }

        private void SendMessage(IEnumerable<IMessageBusTransport> transports, MessageHeader header, string content)
        {
            transports.ForEach(t => t.SendMessage(header, content));
        }
        #endregion

        #region Incoming

        /// <summary>
        /// Connection reports bypass the duplicate check and the dispatchers and go straight to
        /// IncomingReport subscribers.
        /// </summary>
        void IMessageBusInternal.DispatchConnectionReport(IncomingMessage report) => IncomingReport?.Invoke(this, report, default);

        /// <summary>
        /// The enum name forms the key, for example "Request.Orders.Get"; registering the same
        /// type, topic and subject again replaces the earlier handler.
        /// </summary>
        void IMessageBusInternal.AddSubjectHandler(MessageType type, string topic, string subject, SubjectHandlerDelegate handler)
        {
            var key = String.Join(".", type, topic, subject);
            Dispatchers[key] = handler;
        }

        /// <summary>
        /// A header without a RequestId is never treated as a duplicate. Otherwise expired entries
        /// are purged, the result records whether this "From:RequestId" is still held, and its
        /// expiry is pushed 60 seconds past now. Example: first seen at t=0, so held until t=60;
        /// seen again at t=30, reported as a duplicate and now held until t=90.
        /// </summary>
        bool IMessageBusInternal.IsDuplicate(MessageHeader header)
        {
            if (String.IsNullOrEmpty(header.RequestId))
                return false;
            
            var key = header.From + ":" + header.RequestId;
            var expiryDate = ClockService.Now;
            lock (DuplicateFilter)
            {
                // The purge runs on every call and scans every entry.
                foreach (var kv in DuplicateFilter.Where(v => v.Value < expiryDate).ToArray())
                    DuplicateFilter.Remove(kv.Key);
                
                var result = DuplicateFilter.ContainsKey(key);

                DuplicateFilter[key] = expiryDate + TimeSpan.FromSeconds(60);
                
                return result;
            }
        }

        /// <summary>
        /// Drops duplicates, then, for a message addressed to this host, handles it by type.
        /// Responses to a mastered topic and requests for a slave topic are consumed here. Events
        /// and commands are dispatched locally and may still be forwarded. Anything left over goes
        /// on to the routed transports.
        /// </summary>
        async Task IMessageBusInternal.ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
        {
            if (((IMessageBusInternal)this).IsDuplicate(message.MessageHeader))
                return;
            
            var header = message.MessageHeader;
            
            if (header.IsFor(HostFullName))
            {
                switch (header.Type)
                {
                    // A response whose topic is not mastered here falls through to forwarding.
                    case MessageType.Response:
                    {
                        // for host but we may be still forwarding
                        if (Registration.HasMasterTopic(header.Topic))
                        {
                            IncomingResponse?.Invoke(this, message, default);
                            return;
                        }
                        break;
                    }
                    
                    case MessageType.Event:
                    {
                        if (Registration.HasMasterTopic(header.Topic))
                        {
                            await DispatchIncomingMessageAsync(message, cancellationToken);
                        }
                        
                        break;
                    }

                    case MessageType.Command:
                    {
                        if (Registration.HasSlaveTopic(header.Topic))
                        {
                            await DispatchIncomingMessageAsync(message, cancellationToken);
                        }

                        break;
                    }

                    // A request is handled by exactly one host, so once dispatched it is never
                    // forwarded.
                    case MessageType.Request:
                    {
                        if (Registration.HasSlaveTopic(header.Topic))
                        {
                            await DispatchIncomingMessageAsync(message, cancellationToken);

                            return;
                        }

                        break;
                    }
                }

                // Removes this host from an explicit recipient list, for example [A, B] at host A
                // becomes [B]; when no recipient is left, the message stops here.
                if (header.To?.Contains(HostFullName) == true)
                {
                    header = header.Redirect(header.To.Remove(HostFullName));
                    if (header.To == null || !header.To.Any())
                        return;
                }
            }
            
            // Forwards the possibly redirected header with the raw content; when no host is
            // routable, nothing is sent.
            SendMessage(GetTransports(header), header, message.GetContent());
        }

        /// <summary>
        /// Looks up the handler registered for this message's type, topic and subject. Without one,
        /// the message is only logged and dropped; no response is sent, so a requester's wait ends
        /// only through its own timeout.
        /// </summary>
        private async Task DispatchIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
        {
            var header = message.MessageHeader;
            var key = String.Join(".", header.Type, header.Topic, header.Subject);
            
            if (!Dispatchers.TryGetValue(key, out var dispatchHandler))
            {
                Logger.Warning("Incoming Message Missing Handler");
            }
            else
            {
                // Each message gets its own DI scope, which is disposed after the handler
                // completes.
                using var scope = ScopeFactory.CreateScope();
                using var section = new LoggerSection(Logger, LogLevel.Trace, "IncomingMessage");

                try
                {
                    await dispatchHandler(scope, message, cancellationToken);
                }
                catch (Exception e)
                {
                    // Cancellation is rethrown rather than reported back to the sender.
                    cancellationToken.ThrowIfCancellationRequested();

                    Logger.Warning(e, "Incoming Message Failed");

                    // Only requests get an error response, carrying the handler exception's
                    // message and type with a null code; a failure to send it is logged and not
                    // rethrown.
                    if (message.MessageHeader.Type == MessageType.Request)
                    {
                        try
                        {
                            await SendErrorResponseAsync(message, code: null, e, cancellationToken);
                        }
                        catch (Exception responseError)
                        {
                            cancellationToken.ThrowIfCancellationRequested();

                            Logger.Warning(responseError, "Incoming Message Response Failed");
                        }
                    }
                }
            }
        }
        #endregion
    }
}
