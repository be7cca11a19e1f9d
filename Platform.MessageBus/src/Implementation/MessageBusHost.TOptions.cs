/*
 * Runs one message bus node: it keeps this host's own topic registration, tracks the transports
 * added through the transport-host interface, sends outgoing messages over the cheapest route to
 * each destination host, and handles or forwards incoming ones. Each outgoing message first passes
 * the filters, which can claim it. It then waits until the host has started and a route exists,
 * and is sent once per transport with its destination list rewritten. Transports call back in to
 * raise registration changes and to deliver incoming messages; an incoming message is checked for
 * duplicates, then answered, dispatched to a handler in its own DI scope, or relayed. The
 * background work starts listeners and keeps client connections alive with 10-second retries. An
 * options change that is not like the current options restarts it, and each start recomputes the
 * host path and registration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection.Attributes;
using Platform.Extensions;
using Platform.Logging;
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;
using Platform.Services.Hosted;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// Abstract base for hosts bound to one options type; derived classes supply the factory and
    /// the topics this host serves (slave) or consumes (master).
    /// </summary>
    [ServiceAlias( typeof( IMessageBusHost ) ), ServiceAlias( typeof( IMessageBusTransportHost ) )]
    public abstract class MessageBusHost<TOptions> : RestartableBackgroundTask, IMessageBusTransportHost, IMessageBusHost
        where TOptions : MessageBusOptions

    {
        /// <summary>
        /// Source of the current time for duplicate-entry expiry.
        /// </summary>
        private readonly Services.Abstract.IClockService ClockService;
        private readonly IMessageBusFactory MessageBusFactory;
        private readonly IMessageBusConverter MessageConverter;
        private readonly IServiceScopeFactory ScopeFactory;
        /// <summary>
        /// Outgoing filters, copied to an array once at construction and run in this order for
        /// every outgoing message.
        /// </summary>
        private readonly IMessageBusFilter[] Filters;
        /// <summary>
        /// Live transports. Guarded by locking the list itself; readers take array snapshots
        /// through GetTransports.
        /// </summary>
        private readonly List<IMessageBusTransport> Transports;
        /// <summary>
        /// Maps "From:RequestId" to the time after which that entry expires; entries are purged
        /// lazily in IsDuplicate.
        /// </summary>
        private readonly Dictionary<string, DateTimeOffset> DuplicateFilter;

        /// <summary>
        /// Keyed by "From Topic Subject name" joined with spaces, so adding the same four parts
        /// again replaces the entry.
        /// </summary>
        private readonly Dictionary<string, SubscriptionInfo> Subscriptions;

        /// <summary>
        /// Handlers keyed by "Type.Topic.Subject", for example "Command.Orders.Create".
        /// </summary>
        private readonly Dictionary<string, SubjectHandlerDelegate> Dispatchers;
        /// <summary>
        /// Topic name to version for topics this host serves; only one version per topic is
        /// allowed.
        /// </summary>
        private readonly Dictionary<string, string> LocalSlaveTopics;
        /// <summary>
        /// Topic name to version for topics this host consumes; only one version per topic is
        /// allowed.
        /// </summary>
        private readonly Dictionary<string, string> LocalMasterTopics;

        /// <summary>
        /// Serializes edits to the two local topic maps together with the Registration swap, so
        /// each old/new registration pair is consistent.
        /// </summary>
        private readonly object RegistrationLock = new object();

        /// <summary>
        /// These are plain subjects with no replay, so a subscriber only sees values pushed after
        /// it subscribed.
        /// </summary>
        private readonly ISubject<IncomingMessage> IncomingReportSubject;

        /// <summary>
        /// Fed only with responses addressed to this host on a master topic; GetResponseAsync
        /// matches them by RequestId.
        /// </summary>
        private readonly ISubject<IncomingMessage> IncomingResponseSubject;

        private readonly ISubject<IncomingMessage> IncomingMessagesSubject;

        private readonly ISubject<OutgoingMessage> OutgoingMessagesSubject;

        /// <summary>
        /// Pushed by OnRegistrationChanged after subscriptions are pruned; the WaitFor methods use
        /// it as their wake-up signal.
        /// </summary>
        private readonly ISubject<TransportRegistrationChange> RegistrationChangedSubject;

        /// <summary>
        /// Backing field for Options; the constructor seeds it directly so that the initial value
        /// does not go through the restart logic in the setter.
        /// </summary>
        MessageBusOptions _Options;

        /// <summary>
        /// Order matters: the subjects and maps must exist before any topic is added, because each
        /// add publishes a registration change. Path and Registration are computed last, from the
        /// options read at the top.
        /// </summary>
        public MessageBusHost( IMessageBusFactory factory, TopicInfo[] masterTopics = null, TopicInfo[] slaveTopics = null )
        {
            MessageBusFactory = factory;
            var optionsMonitor = MessageBusFactory.GetOptionsMonitor<TOptions>();
            MessageConverter = MessageBusFactory.GetConverter();
            ScopeFactory = MessageBusFactory.GetScopeFactory();
            Filters = MessageBusFactory.GetFilters().ToArray();
            ClockService = MessageBusFactory.GetClockService();
            Transports = new List<IMessageBusTransport>();
            DuplicateFilter = new Dictionary<string, DateTimeOffset>();
            LocalMasterTopics = new Dictionary<string, string>();
            LocalSlaveTopics = new Dictionary<string, string>();
            Subscriptions = new Dictionary<string, SubscriptionInfo>();
            Dispatchers = new Dictionary<string, SubjectHandlerDelegate>();

            IncomingReportSubject = new Subject<IncomingMessage>();
            IncomingResponseSubject = new Subject<IncomingMessage>();
            IncomingMessagesSubject = new Subject<IncomingMessage>();
            OutgoingMessagesSubject = new Subject<OutgoingMessage>();
            RegistrationChangedSubject = new Subject<TransportRegistrationChange>();

            // Seed from the monitor's current value, then route later changes through the Options
            // setter, which restarts only when the new value is not like the old one.
            _Options = optionsMonitor.CurrentValue;
            optionsMonitor.OnChange( ( o, n ) => { Options = o; } );

            // Master topics are added before slave topics; each add raises its own registration
            // change.
            if ( masterTopics != default )
            {
                foreach ( var topic in masterTopics )
                {
                    AddMasterTopic( topic.Name, topic.Version );
                }
            }

            if ( slaveTopics != default )
            {
                foreach ( var subject in slaveTopics )
                {
                    AddSlaveTopic( subject.Name, subject.Version );
                }
            }

            Path = Options.GetHostPath();
            Registration = GetLocalRegistration();
        }

        /// <summary>
        /// Builds a new registration from the current Path and local topic maps. Every call returns
        /// new arrays, so earlier snapshots are not affected.
        /// </summary>
        private HostRegistration GetLocalRegistration()
        {
            return new HostRegistration()
            {
                HostPath = Path,
                SlaveTopics = LocalSlaveTopics.Select( s => new TopicInfo() { Name = s.Key, Version = s.Value } ).ToArray(),
                MasterTopics = LocalMasterTopics.Select( s => new TopicInfo() { Name = s.Key, Version = s.Value } ).ToArray(),
            };
        }


        /// <summary>
        /// Object initializers run in textual order, so OldRegistration captures the previous value
        /// before Registration is replaced. Callers run this under RegistrationLock.
        /// </summary>
        private TransportRegistrationChange UpdateLocalRegistrationAndGetChanges()
        {
            var registrationChange = new HostRegistrationChange() { HostPath = Path, OldRegistration = Registration, NewRegistration = Registration = GetLocalRegistration() };

            var hostRegistrationChanges = new TransportRegistrationChange() { Changes = new HostRegistrationChange[] { registrationChange } };
            return hostRegistrationChanges;
        }

        /// <summary>
        /// Set in the constructor and again on every start, from Options.GetHostPath().
        /// </summary>
        public string Path { get; private set; }
        /// <summary>
        /// The registration last published for this host. Incoming messages are accepted or
        /// rejected against its topic lists.
        /// </summary>
        protected HostRegistration Registration { get; private set; }
        public IObservable<IncomingMessage> IncomingReport => IncomingReportSubject.AsObservable();

        public IObservable<IncomingMessage> IncomingMessages => IncomingMessagesSubject.AsObservable();

        public IObservable<OutgoingMessage> OutgoingMessages => OutgoingMessagesSubject.AsObservable();

        public IObservable<TransportRegistrationChange> RegistrationChanged => RegistrationChangedSubject.AsObservable();

        /// <summary>
        /// Assigning a value restarts the background task only when the old and new options are not
        /// IsLike; an equivalent value is stored without a restart.
        /// </summary>
        public MessageBusOptions Options
        {
            get => _Options;
            set
            {
                var oldOptions = _Options;
                _Options = value;
                if ( !oldOptions.IsLike( Options ) )
                {
                    Restart();
                }
            }
        }

        /// <summary>
        /// The key is built from From, Topic, Subject and name. A default name still yields a
        /// distinct key, because the key ends with the separator space.
        /// </summary>
        public void AddSubscription( MessageHeader header, string name = default, object data = default )
        {
            lock ( Subscriptions )
            {
                Subscriptions[$"{header.From} {header.Topic} {header.Subject} {name}"] = new SubscriptionInfo()
                {
                    HostPath = header.From,
                    TopicName = header.Topic,
                    SubjectName = header.Subject,
                    SubscriptionKey = name,
                    Data = data,
                };
            }
        }

        /// <summary>
        /// The key is built the same way as in AddSubscription; removing a key that is not present
        /// does nothing.
        /// </summary>
        public void RemoveSubscription( MessageHeader header, string name = default )
        {
            lock ( Subscriptions )
            {
                Subscriptions.Remove( $"{header.From} {header.Topic} {header.Subject} {name}" );
            }
        }

        /// <summary>
        /// Returns an array snapshot taken under the lock; a null selection returns every
        /// subscription.
        /// </summary>
        public SubscriptionInfo[] GetSubscriptions( Func<SubscriptionInfo, bool> selection = default )
        {
            lock ( Subscriptions )
            {
                if ( selection == default )
                    return Subscriptions.Values.ToArray();

                return Subscriptions.Values.Where( selection ).ToArray();
            }
        }

        /// <summary>
        /// For each master topic a remote host dropped, this checks whether any transport still
        /// lists that host with that topic. Only when none does are that host's subscriptions for
        /// the topic removed. For example, if host H drops topic T on transport A but transport B
        /// still shows H with T, the subscriptions stay. Pruning happens before the change is
        /// published, so observers see subscriptions already cleaned.
        /// </summary>
        protected virtual void OnRegistrationChanged( TransportRegistrationChange changes )
        {
            foreach ( var hrc in changes.Changes )
            {
                foreach ( var topic in hrc.RemovedMasterTopics )
                {
                    var hostPath = hrc.HostPath;
                    var topicName = topic.Name;
                    var matched = GetTransports( t => t.Registrations.Any( r => (r.HostPath == hostPath && r.HasMasterTopic( topicName )) ) ).Any();
                    if ( !matched )
                    {
                        lock ( Subscriptions )
                        {
                            foreach ( var kv in Subscriptions.Where( s => s.Value.HostPath == hostPath && s.Value.TopicName == topicName ).ToArray() )
                            {
                                Subscriptions.Remove( kv.Key );
                            }
                        }
                    }
                }
            }

            RegistrationChangedSubject.OnNext( changes );
        }

        IMessageBusFilter[] IMessageBusTransportHost.Filters => Filters;
        void IMessageBusTransportHost.RaiseRegistrationChanges( TransportRegistrationChange changes )
        {
            OnRegistrationChanged( changes );
        }

        void IMessageBusTransportHost.AddTransport( IMessageBusTransport transport )
        {
            lock ( Transports )
            {
                Transports.Add( transport );
            }
        }

        void IMessageBusTransportHost.RemoveTransport( IMessageBusTransport transport )
        {
            lock ( Transports )
            {
                Transports.Remove( transport );
            }
        }

        /// <summary>
        /// The last entry has no Transport set and holds this host's own registration, computed
        /// fresh from the local topic maps.
        /// </summary>
        public TransportRegistrations[] GetRegistrations()
        {
            var registrations = GetTransports()
                .Select( t => new TransportRegistrations() { Transport = t, Registrations = t.Registrations } )
                .ToList();
            registrations.Add( new TransportRegistrations() { Registrations = new[] { GetLocalRegistration() } } );
            return registrations.ToArray();
        }

        /// <summary>
        /// Adding an existing topic with the same version is allowed and still publishes a
        /// registration change. A different version throws before anything is changed or published.
        /// The change is built under the lock but raised outside it.
        /// </summary>
        protected void AddSlaveTopic( string topic, string version )
        {
            Logger.Debug( $"Add Local Slave Topic {topic} {version}" );
            TransportRegistrationChange registrationChange;
            lock ( RegistrationLock )
            {
                if ( !LocalSlaveTopics.TryGetValue( topic, out var oldVersion ) )
                {
                    LocalSlaveTopics[topic] = version;
                }
                else if ( oldVersion != version )
                {
                    throw new NotSupportedException( "Multiple versions of the same Slave Topic is not supported" );
                }

                registrationChange = UpdateLocalRegistrationAndGetChanges();
            }

            OnRegistrationChanged( registrationChange );
        }

        /// <summary>
        /// Mirrors AddSlaveTopic for consumed topics: same-version repeats are accepted and
        /// republished, and a differing version throws before any change.
        /// </summary>
        protected void AddMasterTopic( string topic, string version )
        {
            Logger.Debug( $"Add Local Master Topic {topic} {version}" );
            TransportRegistrationChange registrationChange;
            lock ( RegistrationLock )
            {
                if ( !LocalMasterTopics.TryGetValue( topic, out var oldTopicVersion ) )
                {
                    LocalMasterTopics[topic] = version;
                }
                else if ( oldTopicVersion != version )
                {
                    throw new NotSupportedException( "Multiple versions of the same Master Topic is not supported" );
                }

                registrationChange = UpdateLocalRegistrationAndGetChanges();
            }

            OnRegistrationChanged( registrationChange );
        }

        /// <summary>
        /// Snapshot under the lock, so callers can iterate or await without holding it; a null
        /// selection returns all transports.
        /// </summary>
        protected IMessageBusTransport[] GetTransports( Func<IMessageBusTransport, bool> selection = default )
        {
            lock ( Transports )
            {
                IEnumerable<IMessageBusTransport> transports = Transports;
                if ( selection != default )
                {
                    transports = transports.Where( selection );
                }

                return transports.ToArray();
            }
        }

        /// <summary>
        /// Subscribes to registration changes before checking the current transports, so a change
        /// that lands between the check and the wait is not missed. A timeout raises
        /// TimeoutException only if no matching change arrives in time. Changes that match nothing
        /// do not reset the timer, because Timeout sits after the filter. Cancellation completes
        /// the task as cancelled. Continuations run asynchronously, so an awaiting caller does not
        /// resume on the thread publishing the change.
        /// </summary>
        public async Task<IMessageBusTransport[]> WaitForTransportAsync( Func<IMessageBusTransport, bool> selection, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            var tcs = new TaskCompletionSource<IMessageBusTransport[]>( TaskCreationOptions.RunContinuationsAsynchronously );

            IObservable<IMessageBusTransport[]> observableTimeout = RegistrationChanged.Select( _ => (GetTransports( selection )) ).Where( t => t.Length > 0 );
            if ( timeout != default )
            {
                observableTimeout = observableTimeout.Timeout( timeout.Value );
            }

            using ( var ct = cancellationToken.Register( () => tcs.TrySetCanceled() ) )
            using ( var to = observableTimeout.Subscribe( t => tcs.TrySetResult( t ), ex => tcs.TrySetException( ex ) ) )
            {
                var result = GetTransports( selection );
                if ( result.Length > 0 )
                    return result;

                return await tcs.Task;
            }
        }

        /// <summary>
        /// Routing: collect every registration the transports report for the header that has a
        /// route. Keep the cheapest route per destination host, then group the winners by
        /// transport. For example, A reaches H1 at cost 3 and H2 at cost 2, and B reaches H1 at
        /// cost 1: the result is B→[H1] and A→[H2]. On equal costs, the earlier transport in the
        /// list wins, because OrderBy is stable.
        /// </summary>
        protected TransportDestinations[] GetTransports( MessageHeader header )
        {
            lock ( Transports )
            {
                IEnumerable<TransportDestinations> result = Transports
                    .SelectMany( t => t.GetRegistrations( header )
                        .Where( r => r.GetRoute() != default )
                        .Select( r => new { t, r } ) )
                    .GroupBy( t => t.r.HostPath )
                    .Select( t => t.OrderBy( r => r.r.GetRoute().Cost ).FirstOrDefault() )
                    .GroupBy( t => t.t ).Select( t => new TransportDestinations() { Transport = t.Key, To = t.Select( r => r.r.HostPath ).ToArray() } );

                // A request is sent over only the first transport group, so at most one transport
                // carries it.
                if ( header.Type == MessageType.Request )
                {
                    result = result.Take( 1 );
                }

                return result.ToArray();
            }
        }

        /// <summary>
        /// Same subscribe-then-check pattern as the selector overload, but waiting for a non-empty
        /// route set for the header.
        /// </summary>
        protected async Task<TransportDestinations[]> WaitForTransportAsync( MessageHeader header, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            var tcs = new TaskCompletionSource<TransportDestinations[]>( TaskCreationOptions.RunContinuationsAsynchronously );

            IObservable<TransportDestinations[]> observableTimeout = RegistrationChanged.Select( _ => (GetTransports( header )) ).Where( t => t.Length > 0 );
            if ( timeout != default )
            {
                observableTimeout = observableTimeout.Timeout( timeout.Value );
            }

            using ( var ct = cancellationToken.Register( () => tcs.TrySetCanceled() ) )
            using ( var to = observableTimeout.Subscribe( t => tcs.TrySetResult( t ), ex => tcs.TrySetException( ex ) ) )
            {
                var result = GetTransports( header );
                if ( result.Length > 0 )
                    return result;

                return await tcs.Task;
            }
        }

        /// <summary>
        /// Turns a timeout while waiting for a route into InvalidOperationException("No available
        /// transports"); cancellation and other errors pass through unchanged.
        /// </summary>
        private async Task<TransportDestinations[]> InternalWaitForTransportAsync( MessageHeader header, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            try
            {
                return await WaitForTransportAsync( header, timeout, cancellationToken );
            }
            catch ( TimeoutException )
            {
                throw new InvalidOperationException( "No available transports" );
            }
        }

        /// <summary>
        /// Waits until the given transport reports a registration for the message header, checking
        /// again after subscribing. It returns at once if one already exists, and a timeout becomes
        /// InvalidOperationException("No available transports").
        /// </summary>
        private async Task InternalWaitForTransportAsync( IMessageBusTransport transport, IMessage message, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            try
            {
                var tcs = new TaskCompletionSource<Unit>( TaskCreationOptions.RunContinuationsAsynchronously );

                IObservable<TransportRegistrationChange> observableTimeout = RegistrationChanged.Where( r => transport.GetRegistrations( message.Header ).Any() );
                if ( timeout != default )
                {
                    observableTimeout = observableTimeout.Timeout( timeout.Value );
                }

                using ( var ct = cancellationToken.Register( () => tcs.TrySetCanceled() ) )
                using ( var to = observableTimeout.Subscribe( t => tcs.TrySetResult( Unit.Default ), ex => tcs.TrySetException( ex ) ) )
                {
                    if ( !transport.GetRegistrations( message.Header ).Any() )
                    {
                        await tcs.Task;
                    }
                }
            }
            catch ( TimeoutException )
            {
                throw new InvalidOperationException( "No available transports" );
            }
        }

        /// <summary>
        /// Recomputed on every start, so a restart after an options change picks up the new host
        /// path before the work runs.
        /// </summary>
        protected override async Task OnStartAsync( CancellationToken cancellationToken )
        {
            Path = Options.GetHostPath();
            Registration = GetLocalRegistration();

            await base.OnStartAsync( cancellationToken );
        }

        /// <summary>
        /// Options are read once into a local variable, so one run uses a consistent set; a later
        /// change goes through the setter and restarts.
        /// </summary>
        protected override async Task OnWorkAsync( CancellationToken cancellationToken )
        {
            Logger.Debug( $"Starting Message Bus {Registration}" );
            var options = Options;
            var listeners = MessageBusFactory.CreateListeners().ToArray();

            // Start all the listeners
            if ( options.Server != default )
            {
                // Listeners start only when a server is configured with at least one address, and
                // every listener gets the same addresses and cost.
                var addresses = options.Server?.Addresses;
                if ( addresses?.Length > 0 )
                {
                    await Task.WhenAll( listeners.Select( listener => listener.ListenAsync( this, addresses, options.Server.Cost, cancellationToken ) ) );
                }
            }

            // A missing client map counts as empty. WhenAll over no clients completes at once, and
            // a client with no addresses returns immediately. A client with address groups keeps
            // its loops running until they throw, for example on cancellation.
            var clients = options.Clients ?? new Dictionary<string, MessageBusOptionsClient>();
            await Task.WhenAll( clients.Select( c => RunClientAsync( c.Key, c.Value, cancellationToken ) ) );

            // These waits use the listeners created above and a snapshot of the transports present
            // at this point.
            Logger.Trace( $"Waiting for {listeners.Length} Listeners to finish" );
            await Task.WhenAll( listeners.Select( l => l.WaitUntilFinishedAsync() ) );

            var transports = GetTransports();
            Logger.Trace( $"Waiting for {transports.Length} Transports to finish" );
            await Task.WhenAll( transports.Select( t => t.WaitUntilFinishedAsync() ) );
        }

        /// <summary>
        /// One set of connectors is created per client and shared by all of its address groups.
        /// Null or empty groups are skipped.
        /// </summary>
        private async Task RunClientAsync( string name, MessageBusOptionsClient options, CancellationToken cancellationToken )
        {
            var groupedAddresses = options.Addresses;
            if ( groupedAddresses == default || groupedAddresses.Length == 0 )
            {
                return;
            }

            var connectors = MessageBusFactory.CreateConnectors().ToArray();
            await Task.WhenAll( groupedAddresses.Where( group => group != default && group.Length > 0 ).Select( group => RunClientGroupAsync( name, options, group, connectors, cancellationToken ) ).ToArray() );
            await Task.WhenAll( connectors.Select( c => c.WaitUntilFinishedAsync() ) );
        }

        /// <summary>
        /// Tries each address with each connector, addresses first. For ["a","b"] and connectors
        /// [c1,c2] the order is (a,c1), (a,c2), (b,c1), (b,c2). The first pair that yields a
        /// transport is held until that transport finishes; then the loop waits 10 seconds and
        /// starts over from the first pair. If no pair connects, it also waits and retries. Errors
        /// other than cancellation are swallowed. Cancellation, from the explicit check or from the
        /// delay, ends the loop by throwing.
        /// </summary>
        private async Task RunClientGroupAsync( string name, MessageBusOptionsClient options, string[] group, IMessageBusConnector[] connectors, CancellationToken cancellationToken )
        {
            while ( true )
            {
                try
                {
                    foreach ( var target in group.SelectMany( g => connectors.Select( c => new { Address = g, Connector = c } ) ) )
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        var transport = await target.Connector.ConnectAsync( this, target.Address, name, options.Cost, cancellationToken );
                        if ( transport != default )
                        {
                            await transport.WaitUntilFinishedAsync();
                            break;
                        }
                    }
                }
                catch ( Exception ex ) when ( !(ex is OperationCanceledException) )
                {
                    // Dropped connection
                }

                await Task.Delay( TimeSpan.FromSeconds( 10 ), cancellationToken );
            }
        }

        /// <summary>
        /// Sends a "Connection"/"Query" command with no destination list straight to every current
        /// transport. It skips the filters, the start wait and routing.
        /// </summary>
        public async Task RequestReportAsync( CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateCommand( Path, null, "Connection", "Query" );
            await SendMessageAsync( GetTransports(), request, cancellationToken );
        }

        /// <summary>
        /// Filters run in order, and the first one that returns true claims the message: later
        /// filters are skipped, nothing is published on OutgoingMessages, and false tells the
        /// caller not to send.
        /// </summary>
        private async Task<bool> OnOutgoingMessage( IMessage message, IMessage request, CancellationToken cancellationToken )
        {
            var outgoing = new OutgoingMessage()
            {
                Message = message,
                Request = request,
            };

            foreach ( var filter in Filters )
            {
                if ( await filter.ProcessOutgoingMessageAsync( outgoing, cancellationToken ) )
                    return false;
            }

            OutgoingMessagesSubject.OnNext( outgoing );
            return true;
        }

        /// <summary>
        /// The message is built with this host's Path as sender and goes through the filtered,
        /// routed send path.
        /// </summary>
        public async Task SendCommandAsync( string[] to, string topic, string subject, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateCommand( Path, to, topic, subject );
            await SendMessageAsync( request, cancellationToken );
        }

        public async Task SendCommandAsync<T>( string[] to, string topic, string subject, T content, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateCommand( Path, to, topic, subject, content );
            await SendMessageAsync( request, cancellationToken );
        }

        /// <summary>
        /// Builds an event rather than a command, then takes the same filtered, routed send path.
        /// </summary>
        public async Task SendNotificationAsync( string[] to, string topic, string subject, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateEvent( Path, to, topic, subject );
            await SendMessageAsync( request, cancellationToken );
        }

        public async Task SendNotificationAsync<T>( string[] to, string topic, string subject, T content, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateEvent( Path, to, topic, subject, content );
            await SendMessageAsync( request, cancellationToken );
        }

        /// <summary>
        /// Steps: run the filters (a claimed request returns without sending), wait for start,
        /// resolve the timeout, then wait for a route. The same timeout value applies to the route
        /// wait and then again to the response wait, so 5 seconds can mean up to about 10 in total.
        /// Only the first incoming response whose header matches this RequestId is taken. A failure
        /// is logged and rethrown.
        /// </summary>
        public async Task GetResponseAsync( string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateRequest( Path, to, topic, subject );
            try
            {
                if ( !await OnOutgoingMessage( request, default, cancellationToken ) )
                    return;
                await IsStarted.WaitAsync( cancellationToken );
                timeout = Options.GetRequestTimeout( timeout );
                var transports = await InternalWaitForTransportAsync( request.Header, timeout, cancellationToken );
                var observable = IncomingResponseSubject.Where( m => m.MessageHeader.IsResponse( request.Header.RequestId ) ).Take( 1 );
                if ( timeout != default )
                {
                    observable = observable.Timeout( (TimeSpan)timeout );
                }

                using ( var observableWaiter = new MessageBusObservableWaiter( observable ) )
                {
                    // The filters have already run above, so this send goes straight to the
                    // resolved destinations instead of the filtered overload.
                    await SendMessageAsync( transports, request, cancellationToken );
                    await observableWaiter.WaitAsync( cancellationToken );
                }
            }
            catch ( Exception ex )
            {
                Logger.Warning( ex, "Get Response Failed" );
                throw;
            }
        }

        /// <summary>
        /// Same flow as the content-less overload; the content is encoded by the converter when the
        /// request is sent.
        /// </summary>
        public async Task GetResponseAsync<T>( string to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateRequest( Path, to, topic, subject, content );
            try
            {
                if ( !await OnOutgoingMessage( request, default, cancellationToken ) )
                    return;
                await IsStarted.WaitAsync( cancellationToken );
                timeout = Options.GetRequestTimeout( timeout );
                var transports = await InternalWaitForTransportAsync( request.Header, timeout, cancellationToken );

                var observable = IncomingResponseSubject.Where( m => m.MessageHeader.IsResponse( request.Header.RequestId ) ).Take( 1 );
                if ( timeout != default )
                {
                    observable = observable.Timeout( (TimeSpan)timeout );
                }

                using ( var observableWaiter = new MessageBusObservableWaiter( observable ) )
                {
                    await SendMessageAsync( transports, request, cancellationToken );
                    await observableWaiter.WaitAsync( cancellationToken );
                }
            }
            catch ( Exception ex )
            {
                Logger.Warning( ex, $"Get Response Failed for {topic}:{subject}" );
                throw;
            }
        }

        /// <summary>
        /// The typed waiter receives this host and the matched response; its result becomes the
        /// return value.
        /// </summary>
        public async Task<R> GetResponseAsync<R>( string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateRequest( Path, to, topic, subject );
            try
            {
                // A message claimed by a filter is not sent, and default is returned.
                if ( !await OnOutgoingMessage( request, default, cancellationToken ) )
                    return default;
                await IsStarted.WaitAsync( cancellationToken );
                timeout = Options.GetRequestTimeout( timeout );
                var transports = await InternalWaitForTransportAsync( request.Header, timeout, cancellationToken );

                var observable = IncomingResponseSubject.Where( m => m.MessageHeader.IsResponse( request.Header.RequestId ) ).Take( 1 );
                if ( timeout != default )
                {
                    observable = observable.Timeout( (TimeSpan)timeout );
                }

                using ( var observableWaiter = new MessageBusObservableWaiter<R>( this, observable ) )
                {
                    await SendMessageAsync( transports, request, cancellationToken );
                    return await observableWaiter.WaitAsync( cancellationToken );
                }
            }
            catch ( Exception ex )
            {
                Logger.Warning( ex, $"Get Response Failed for {topic}:{subject}" );
                throw;
            }
        }

        /// <summary>
        /// Combines request content with a typed reply. Like the other typed overloads, a request
        /// claimed by a filter yields default without being sent.
        /// </summary>
        public async Task<R> GetResponseAsync<T, R>( string to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken )
        {
            var request = MessageBusFactory.CreateRequest( Path, to, topic, subject, content );
            try
            {
                if ( !await OnOutgoingMessage( request, default, cancellationToken ) )
                    return default;
                await IsStarted.WaitAsync( cancellationToken );
                timeout = Options.GetRequestTimeout( timeout );
                var transports = await InternalWaitForTransportAsync( request.Header, timeout, cancellationToken );

                var observable = IncomingResponseSubject.Where( m => m.MessageHeader.IsResponse( request.Header.RequestId ) ).Take( 1 );
                if ( timeout != default )
                {
                    observable = observable.Timeout( (TimeSpan)timeout );
                }

                using ( var observableWaiter = new MessageBusObservableWaiter<R>( this, observable ) )
                {
                    await SendMessageAsync( transports, request, cancellationToken );
                    return await observableWaiter.WaitAsync( cancellationToken );
                }
            }
            catch ( Exception ex )
            {
                Logger.Warning( ex, $"Get Response Failed for {topic}:{subject}" );
                throw;
            }
        }

        /// <summary>
        /// The response is passed to the filters as both message and request. It is then sent only
        /// on the transport the request arrived on, after waiting up to 5 seconds for that
        /// transport to report a registration for the response header.
        /// </summary>
        public async Task SendResponseAsync( IncomingMessage request, CancellationToken cancellationToken )
        {
            var message = MessageBusFactory.CreateResponse( Path, request.MessageHeader );
            if ( !await OnOutgoingMessage( message, message, cancellationToken ) )
                return;
            await InternalWaitForTransportAsync( request.Transport, message, TimeSpan.FromSeconds( 5 ), cancellationToken );
            await SendMessageAsync( request.Transport, message, cancellationToken );
        }

        /// <summary>
        /// Same as the content-less response, with the content encoded by the converter at send
        /// time.
        /// </summary>
        public async Task SendResponseAsync<T>( IncomingMessage request, T content, CancellationToken cancellationToken )
        {
            var message = MessageBusFactory.CreateResponse( Path, request.MessageHeader, content );
            if ( !await OnOutgoingMessage( message, message, cancellationToken ) )
                return;
            await InternalWaitForTransportAsync( request.Transport, message, TimeSpan.FromSeconds( 5 ), cancellationToken );
            await SendMessageAsync( request.Transport, message, cancellationToken );
        }

        /// <summary>
        /// A null exception leaves the error message and type null. ErrorType is the short type
        /// name without namespace. The result of the filter call is not checked here, unlike in
        /// SendResponseAsync.
        /// </summary>
        public async Task SendErrorResponseAsync( IncomingMessage request, string code, Exception ex, CancellationToken cancellationToken )
        {
            var message = MessageBusFactory.CreateResponse( Path, request.MessageHeader );
            message.Header.ErrorMessage = ex?.Message;
            message.Header.ErrorType = ex?.GetType().Name;
            message.Header.ErrorCode = code;
            await OnOutgoingMessage( message, message, cancellationToken );
            await InternalWaitForTransportAsync( request.Transport, message, TimeSpan.FromSeconds( 5 ), cancellationToken );
            await SendMessageAsync( request.Transport, message, cancellationToken );
        }

        /// <summary>
        /// The common send path for commands and events. If no route exists, the target array is
        /// empty and nothing is sent, without an error.
        /// </summary>
        private async Task SendMessageAsync( Message message, CancellationToken cancellationToken )
        {
            if ( !await OnOutgoingMessage( message, default, cancellationToken ) )
                return;
            await IsStarted.WaitAsync( cancellationToken );
            var targets = GetTransports( message.Header );
            await SendMessageAsync( targets, message, cancellationToken );
        }

        private async Task SendMessageAsync<T>( Message<T> message, CancellationToken cancellationToken )
        {
            if ( !await OnOutgoingMessage( message, default, cancellationToken ) )
                return;
            await IsStarted.WaitAsync( cancellationToken );
            var targets = GetTransports( message.Header );
            await SendMessageAsync( targets, message, cancellationToken );
        }

        /// <summary>
        /// Each transport gets the message redirected to just the hosts it won in routing.
        /// </summary>
        private async Task SendMessageAsync( TransportDestinations[] targets, Message message, CancellationToken cancellationToken )
        {
            await Task.WhenAll( targets.Select( t => SendMessageAsync( t.Transport, message.Redirect( t.To ), cancellationToken ) ) );
        }

        /// <summary>
        /// Used for forwarding: the raw content string is passed on as received, with no
        /// re-encoding.
        /// </summary>
        private async Task SendMessageAsync( TransportDestinations[] targets, MessageHeader header, string content, CancellationToken cancellationToken )
        {
            await Task.WhenAll( targets.Select( t => SendMessageAsync( t.Transport, header.Redirect( t.To ), content, cancellationToken ) ) );
        }

        private async Task SendMessageAsync<T>( TransportDestinations[] targets, Message<T> message, CancellationToken cancellationToken )
        {
            await Task.WhenAll( targets.Select( t => SendMessageAsync( t.Transport, message.Redirect( t.To ), cancellationToken ) ) );
        }

        /// <summary>
        /// A non-generic message carries no body, so the content passed down is null.
        /// </summary>
        private async Task SendMessageAsync( IMessageBusTransport transport, Message message, CancellationToken cancellationToken )
        {
            await SendMessageAsync( transport, message.Header, default, cancellationToken );
        }

        /// <summary>
        /// Content is encoded here, once per transport send.
        /// </summary>
        private async Task SendMessageAsync<T>( IMessageBusTransport transport, Message<T> message, CancellationToken cancellationToken )
        {
            await SendMessageAsync( transport, message.Header, MessageConverter.EncodeContent( message.Content ), cancellationToken );
        }

        /// <summary>
        /// The trace section named "TXD" spans the actual transport send, and carries type, topic,
        /// subject, transport, destinations and RequestId when one is present.
        /// </summary>
        private async Task SendMessageAsync( IMessageBusTransport transport, MessageHeader header, string content, CancellationToken cancellationToken )
        {
            var context = new LoggerContext()
            {
                ["MessageType"] = header.Type,
                ["Topic"] = header.Topic,
                ["Subject"] = header.Subject,
            };
            if ( header.RequestId != null )
                context["RequestId"] = header.RequestId;
            context["Transport"] = transport.Name;
            context["To"] = string.Join( ", ", header.To );
            using var log = new LoggerSection( this.Logger, LogLevel.Trace, "TXD", context );
            await transport.SendMessageAsync( header, content, cancellationToken );
        }

        /// <summary>
        /// Broadcast overload: every listed transport gets the same header unchanged, with no
        /// per-transport readdressing.
        /// </summary>
        private async Task SendMessageAsync( IEnumerable<IMessageBusTransport> transports, Message message, CancellationToken cancellationToken )
        {
            await SendMessageAsync( transports, message.Header, default, cancellationToken );
        }

        private async Task SendMessageAsync<T>( IEnumerable<IMessageBusTransport> transports, Message<T> message, CancellationToken cancellationToken )
        {
            await SendMessageAsync( transports, message.Header, MessageConverter.EncodeContent( message.Content ), cancellationToken );
        }

        /// <summary>
        /// All sends run concurrently, and WhenAll surfaces a failure from any transport.
        /// </summary>
        private async Task SendMessageAsync( IEnumerable<IMessageBusTransport> transports, MessageHeader header, string content, CancellationToken cancellationToken )
        {
            var context = new LoggerContext()
            {
                ["MessageType"] = header.Type,
                ["Topic"] = header.Topic,
                ["Subject"] = header.Subject,
            };
            if ( header.RequestId != null )
                context["RequestId"] = header.RequestId;
            context["Transports"] = string.Join( ", ", transports.Select( t => t.Name ) );
            using var log = new LoggerSection( this.Logger, LogLevel.Trace, "TXD", context );
            await Task.WhenAll( transports.Select( t => t.SendMessageAsync( header, content, cancellationToken ) ) );
        }

        /// <summary>
        /// Registering the same type, topic and subject again replaces the earlier handler. The key
        /// format must match the one built in DispatchMessage.
        /// </summary>
        public void AddSubjectHandler( MessageType type, string topic, string subject, SubjectHandlerDelegate handler )
        {
            Dispatchers[string.Join( ".", type, topic, subject )] = handler;
        }

        /// <summary>
        /// The handler is resolved from the given scope, so its lifetime follows that scope;
        /// Message and MessageBus are set before it is returned.
        /// </summary>
        public TService CreateSubjectHandler<TService>( IServiceScope scope, IncomingMessage message ) where TService : IMessageBusSubjectHandler
        {
            var result = scope.ServiceProvider.GetRequiredService<TService>();
            result.Message = message;
            result.MessageBus = this;
            return result;
        }

        /// <summary>
        /// Messages without a RequestId are never duplicates. Each sighting resets the entry's
        /// expiry to now plus 60 seconds. For example, seen at 0s expires at 60; seen again at 30s
        /// it is a duplicate and now expires at 90; seen at 100s, the purge has removed it and it
        /// is accepted again. The key includes the sender, so the same RequestId from two senders
        /// does not clash.
        /// </summary>
        bool IMessageBusTransportHost.IsDuplicate( MessageHeader header )
        {
            if ( string.IsNullOrEmpty( header.RequestId ) )
                return false;
            var key = $"{header.From}:{header.RequestId}";
            var now = ClockService.Now;
            lock ( DuplicateFilter )
            {
                // Expired entries are purged on every call, before the lookup, so the table only
                // holds entries seen in the last 60 seconds.
                foreach ( var d in DuplicateFilter.Where( v => v.Value < now ).ToArray() )
                {
                    DuplicateFilter.Remove( d.Key );
                }

                var result = DuplicateFilter.ContainsKey( key );
                DuplicateFilter[key] = now + TimeSpan.FromSeconds( 60 );
                return result;
            }
        }

        async Task IMessageBusTransportHost.ProcessIncomingMessageAsync( IncomingMessage message, CancellationToken cancellationToken )
        {
            // Handle duplicate message. Drop!
            if ( (this as IMessageBusTransportHost).IsDuplicate( message.MessageHeader ) )
                return;

            var header = message.MessageHeader;

            // Only messages addressed to this path are examined locally; anything else skips
            // straight to forwarding with its header unchanged.
            if ( header.IsFor( Path ) )
            {
                //  Are we subscribed to the message type and subject?
                switch ( header.Type )
                {
                    // A response on a topic this host consumes is consumed here and handed to the
                    // waiting GetResponseAsync callers.
                    case MessageType.Response:
                        if ( Registration.HasMasterTopic( header.Topic ) )
                        {
                            IncomingResponseSubject.OnNext( message );
                            return;
                        }

                        break;
                    // Events and commands are dispatched, then fall through to the redirect step,
                    // so they can still travel on to other listed destinations.
                    case MessageType.Event:
                        if ( Registration.HasMasterTopic( header.Topic ) )
                        {
                            ProcessIncomingMessage( message, cancellationToken );
                        }

                        break;
                    case MessageType.Command:
                        if ( Registration.HasSlaveTopic( header.Topic ) )
                        {
                            ProcessIncomingMessage( message, cancellationToken );
                        }

                        break;
                    // A request on a served topic is consumed once dispatched and is never
                    // forwarded.
                    case MessageType.Request:
                        if ( Registration.HasSlaveTopic( header.Topic ) )
                        {
                            ProcessIncomingMessage( message, cancellationToken );
                            return;
                        }

                        break;
                }

                // Do we need to redirect this?
                if ( header.To?.Contains( Path ) == true )
                {
                    header = header.Redirect( header.To.Remove( Path ) );

                    // If there are no more destinations, consume the message
                    if ( header.To == default || !header.To.Any() )
                    {
                        return;
                    }
                }
            }

            // If we haven't consumed the message here we forward the message
            await SendMessageAsync( GetTransports( header ), header, message.GetContent(), cancellationToken );
        }

        /// <summary>
        /// Rechecks the topic against the registration by message type: requests and responses need
        /// a served topic, and events need a consumed topic. Commands are not rechecked here.
        /// </summary>
        private void ProcessIncomingMessage( IncomingMessage message, CancellationToken cancellationToken )
        {
            switch ( message.MessageHeader.Type )
            {
                case MessageType.Response:
                case MessageType.Request:
                    if ( !Registration.HasSlaveTopic( message.MessageHeader.Topic ) )
                        return;
                    break;

                case MessageType.Event:
                    if ( !Registration.HasMasterTopic( message.MessageHeader.Topic ) )
                        return;
                    break;
            }

            DispatchMessage( message, cancellationToken );
        }

        /// <summary>
        /// Builds the key in the same "Type.Topic.Subject" form as AddSubjectHandler. A message
        /// with no handler is logged and dropped.
        /// </summary>
        private void DispatchMessage( IncomingMessage message, CancellationToken cancellationToken )
        {
            var header = message.MessageHeader;
            var key = string.Join( ".", header.Type, header.Topic, header.Subject );
            if ( !Dispatchers.TryGetValue( key, out var handler ) )
            {
                Logger.Warning( new LoggerContext() { ["Topic"] = header.Topic, ["Subject"] = header.Subject, ["Type"] = header.Type, ["RequestId"] = header.RequestId }, "Incoming Message Missing Handler" );
                return;
            }

            // We let the handler call async and forget about this dispatch
            Task.Run( () => ProcessIncomingMessageAsync( message, handler, cancellationToken ) );
        }

        /// <summary>
        /// Connection reports go only to the IncomingReport stream, with no duplicate check or
        /// routing.
        /// </summary>
        void IMessageBusTransportHost.DispatchConnectionReport( IncomingMessage report )
        {
            IncomingReportSubject.OnNext( report );
        }

        /// <summary>
        /// Each message gets its own DI scope, which is disposed after the handler and any error
        /// response finish. If cancellation was requested when the handler failed, the exception is
        /// rethrown with no warning and no error response. Otherwise a failed request gets an error
        /// response with a null code, and a failure to send that response is only logged.
        /// </summary>
        private async Task ProcessIncomingMessageAsync( IncomingMessage message, SubjectHandlerDelegate handler, CancellationToken cancellationToken )
        {
            var header = message.MessageHeader;
            var context = new LoggerContext()
            {
                ["Topic"] = header.Topic,
                ["Subject"] = header.Subject,
                ["Type"] = header.Type,
                ["RequestId"] = header.RequestId,
            };

            using var scope = ScopeFactory.CreateScope();
            using var log = new LoggerSection( Logger, LogLevel.Trace, "IncomingMessage", context );
            try
            {
                await handler( scope, message, cancellationToken );
            }
            catch ( Exception ex )
            {
                cancellationToken.ThrowIfCancellationRequested();
                Logger.Warning( context, ex, "Incoming Message Failed" );

                // If a request threw we tell them so.
                try
                {
                    if ( message.MessageHeader.Type == MessageType.Request )
                    {
                        await SendErrorResponseAsync( message, default, ex, cancellationToken );
                    }
                }
                catch ( Exception exception )
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    Logger.Warning( context, exception, "Incoming Message Response Failed" );
                }
            }
        }
    }
}
