/*
 * Runs a message bus host: it keeps the transports opened by listeners and client connectors, the
 * local host's slave and master topics with their versions, and routes messages between this host
 * and remote hosts. Outgoing messages are built by the factory and passed through the filters,
 * which can consume them. They are then sent on the cheapest route to each destination host, with
 * requests first waiting for a transport and then for the matching response. Incoming messages are
 * checked for duplicates, delivered to pending requests or to handlers keyed by type, topic and
 * subject, and the rest are forwarded. OnWorkAsync starts the listeners, runs a reconnecting loop
 * for each client address group, then waits for listeners and transports to finish. Registration
 * changes are published on RegistrationChanged, which the wait methods observe to learn when a
 * route appears.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Subjects;
using System.Reactive.Linq;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.DependencyInjection;

using Platform.Hosting;
using Platform.Logging;
using Platform.Tasks;
using Platform.DependencyInjection;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.Dns;
using Platform.Collections.Arrays;
using Platform.Services;
using Platform.MessageBus.Implementation;
using System.Reflection;
using System.Diagnostics;
using System.Runtime.ExceptionServices;

namespace Platform.MessageBus
{
	[ServiceAlias(typeof(IMessageBus))]
	public abstract class MessageBusHost : Platform.Hosting.RestartableBackgroundTask, IMessageBusInternal, IMessageBus, IMessageBusVirtual
	{
		/// <summary>
		/// Guards the rebuild of LocalSlaveTopics and LocalMasterTopics and the swap of
		/// Registration in SetLocalTopics. The other collections lock on themselves instead.
		/// </summary>
		private readonly object RegistrationLock = new object();
		
		private readonly IClockService ClockService;
		private readonly IMessageBusConverter MessageConverter;
		private readonly IServiceScopeFactory ScopeFactory;
		/// <summary>
		/// Locked on itself for every read and write. Callers get array snapshots from
		/// GetTransports, so they can iterate without holding the lock.
		/// </summary>
		private readonly List<IMessageBusTransport> Transports;
		private readonly IMessageBusFilter[] Filters;
		private readonly IDnsClient DnsClient;
		/// <summary>
		/// Maps "From:RequestId" to the time the entry expires. IsDuplicate sets this to 60 seconds
		/// after the last sighting.
		/// </summary>
		private readonly Dictionary<string, DateTimeOffset> DuplicateFilter;
		/// <summary>
		/// Keyed by "From Topic Subject name", separated by spaces. A null name is keyed as an
		/// empty one, so the two overwrite each other.
		/// </summary>
		private readonly Dictionary<string, SubscriptionInfo> Subscriptions;
		/// <summary>
		/// Keyed by "Type.Topic.Subject", the same join that DispatchIncomingMessageAsync uses for
		/// lookup.
		/// </summary>
		private readonly Dictionary<string, SubjectHandlerDelegate> Dispatchers;

		/// <summary>
		/// Both maps go from topic name to version. SetLocalTopics rebuilds them, and they feed
		/// GetLocalRegistration.
		/// </summary>
		private readonly Dictionary<string, string> LocalSlaveTopics;
		private readonly Dictionary<string, string> LocalMasterTopics;

		/// <summary>
		/// IncomingReportSubject gets connection reports. IncomingResponseSubject feeds the
		/// response waits in GetResponseAsync. RegistrationChangedSubject drives the transport
		/// waits.
		/// </summary>
		private readonly ISubject<IncomingMessage> IncomingReportSubject;
		private readonly ISubject<IncomingMessage> IncomingResponseSubject;
		private readonly ISubject<IncomingMessage> IncomingMessagesSubject;
		private readonly ISubject<OutgoingMessage> OutgoingMessagesSubject;
		private readonly ISubject<TransportRegistrationChange> RegistrationChangedSubject;

		private readonly IMessageBusFactory MessageBusFactory;

		private MessageBusOptions _Options;

		/// <summary>
		/// Resolves its collaborators from ServiceProvider. DnsClient is optional: when it is
		/// absent, "dns:" and "mdns:" client addresses fail with NotSupportedException in
		/// RunClientGroupAsync.
		/// </summary>
		public MessageBusHost()
		{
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

			IncomingReportSubject = new Subject<IncomingMessage>();
			IncomingResponseSubject = new Subject<IncomingMessage>();
			IncomingMessagesSubject = new Subject<IncomingMessage>();
			OutgoingMessagesSubject = new Subject<OutgoingMessage>();
			RegistrationChangedSubject = new Subject<TransportRegistrationChange>();

			var monitor = ServiceProvider.GetRequiredService<IOptionsMonitor<MessageBusOptions>>();

			_Options = monitor.CurrentValue;

			// The first callback argument is the new options value. Assigning it through the
			// Options setter restarts the host when the new value is not IsLike the old one.
			monitor.OnChange((o,n) =>
			{
				Options = o;
			});

			HostFullName = Options.GetHostFullName();

			// Seeds the local topics from the overridable properties, which default to null and so
			// give empty sets. Builds the first Registration and raises a change for it.
			SetLocalTopics(AvailableLocalSlaveTopics, AvailableLocalMasterTopics);
		}

		/// <summary>
		/// Builds a fresh registration from the current topic maps. It leaves the Registration
		/// property unchanged.
		/// </summary>
		private HostRegistration GetLocalRegistration()
		{
			return new HostRegistration
			{
				HostFullName = HostFullName,
				SlaveTopics = LocalSlaveTopics.Select(s => new TopicInfo { Name = s.Key, Version = s.Value }).ToArray(),
				MasterTopics = LocalMasterTopics.Select(s => new TopicInfo { Name = s.Key, Version = s.Value }).ToArray()
			};
		}

		/// <summary>
		/// Assigns the new Registration inside the initializer, so OldRegistration captures the
		/// value from before the swap. Both are reported as one single-host change.
		/// </summary>
		private TransportRegistrationChange UpdateLocalRegistrationAndGetChanges()
		{
			var change = new HostRegistrationChange { HostFullName = HostFullName, OldRegistration = Registration, NewRegistration = Registration = GetLocalRegistration() };

			return new TransportRegistrationChange { Changes = new[] { change } };
		}

		public string HostFullName { get; private set; }

		protected HostRegistration Registration { get; private set; }

		public IObservable<IncomingMessage> IncomingReport => IncomingReportSubject.AsObservable();

		public IObservable<IncomingMessage> IncomingMessages => IncomingMessagesSubject.AsObservable();

		public IObservable<OutgoingMessage> OutgoingMessages => OutgoingMessagesSubject.AsObservable();

		public IObservable<TransportRegistrationChange> RegistrationChanged => RegistrationChangedSubject.AsObservable();

		/// <summary>
		/// Restart runs only after _Options already holds the new value, and only when the new
		/// options are not IsLike the previous ones.
		/// </summary>
		public MessageBusOptions Options { get => _Options; set { var previous = _Options; _Options = value; if (!previous.IsLike(Options)) { Restart(); } } }

		/// <summary>
		/// Adding with the same From, Topic, Subject and name replaces the earlier subscription and
		/// its Data.
		/// </summary>
		public void AddSubscription(MessageHeader header, string name = null, object data = null)
		{
			lock (Subscriptions)
			{
				Subscriptions[$"{header.From} {header.Topic} {header.Subject} {name ?? ""}"] =
					new SubscriptionInfo { HostFullName = header.From, TopicName = header.Topic, SubjectName = header.Subject, SubscriptionKey = name, Data = data };
			}
		}

		public void RemoveSubscription(MessageHeader header, string name = null)
		{
			lock (Subscriptions)
			{
				Subscriptions.Remove($"{header.From} {header.Topic} {header.Subject} {name ?? ""}");
			}
		}

		/// <summary>
		/// Returns a snapshot taken under the lock. The selection runs while the lock is held.
		/// </summary>
		public SubscriptionInfo[] GetSubscriptions(Func<SubscriptionInfo,bool> selection = null)
		{
			lock (Subscriptions)
			{
				return selection == null ? Subscriptions.Values.ToArray() : Subscriptions.Values.Where(selection).ToArray();
			}
		}

		/// <summary>
		/// Drops a remote host's subscriptions for a master topic it withdrew. This happens only
		/// when no transport still carries an incoming registration in which that host offers the
		/// topic, because another route may still serve it. The cleanup runs before the change is
		/// published, so RegistrationChanged subscribers already see the reduced subscription list.
		/// </summary>
		protected virtual void OnRegistrationChanged(TransportRegistrationChange changes)
		{
			foreach (var change in changes.Changes)
			{
				foreach (var removed in change.RemovedMasterTopics)
				{
					var remoteName = change.HostFullName;
					var topicName = removed.Name;

					if(!GetTransports(t=>t.IncomingRegistrations.Any(r=>r.HostFullName== remoteName && r.HasMasterTopic(topicName))).Any())
					{
						lock (Subscriptions)
						{
							foreach (var kv in Subscriptions.Where(s => s.Value.HostFullName == remoteName && s.Value.TopicName == topicName).ToArray())
							{
								Subscriptions.Remove(kv.Key);
							}
						}
					}
				}
			}

			RegistrationChangedSubject.OnNext(changes);
		}

		IMessageBusFilter[] IMessageBusInternal.Filters => Filters;

		IMessageBusFactory IMessageBusInternal.Factory => MessageBusFactory;

		void IMessageBusInternal.RaiseRegistrationChanges(TransportRegistrationChange changes)
		{
			OnRegistrationChanged(changes);
		}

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
		/// Both the selector and the creator run while the Transports lock is held. No other thread
		/// can add or remove a transport between the lookup and the creation.
		/// </summary>
		IMessageBusTransport IMessageBusVirtual.GetOrCreateTransport(Func<IMessageBusTransport, bool> selector, Func<IMessageBusTransport> creator)
		{
			lock (Transports)
			{
				return Transports.AsEnumerable().FirstOrDefault(selector) ?? creator();
			}
		}

		/// <summary>
		/// Lists each transport's incoming registrations and adds a final entry with no transport
		/// that holds the local host's current registration.
		/// </summary>
		public TransportRegistrations[] GetRegistrations()
		{
			var list = GetTransports()
				.Select(t => new TransportRegistrations { Transport = t, Registrations = t.IncomingRegistrations })
				.ToList();

			list.Add(new TransportRegistrations { Registrations = new[] { GetLocalRegistration() } });

			return list.ToArray();
		}

		public virtual TopicInfo[] AvailableLocalMasterTopics => null;

		public virtual TopicInfo[] AvailableLocalSlaveTopics => null;

		/// <summary>
		/// Replaces both topic sets rather than merging into them. A null array gives an empty set,
		/// and a repeated name keeps the last version given. The change is built under
		/// RegistrationLock but raised after the lock is released.
		/// </summary>
		public void SetLocalTopics(TopicInfo[] slave, TopicInfo[] master)
		{
			Logger.Debug("Change Local Topics", (slave,master).AsString());
			
			TransportRegistrationChange changes = null;

			lock (RegistrationLock)
			{
				LocalSlaveTopics.Clear();
				LocalMasterTopics.Clear();

				if (slave != null)
				{
					foreach (var information in slave)
					{
						LocalSlaveTopics[information.Name] = information.Version;
					}
				}

				if (master != null)
				{
					foreach (var information in master)
					{
						LocalMasterTopics[information.Name] = information.Version;
					}
				}

				changes = UpdateLocalRegistrationAndGetChanges();
			}
			
			OnRegistrationChanged(changes);
		}

		/// <summary>
		/// A null selection returns every transport.
		/// </summary>
		public IMessageBusTransport[] GetTransports(Func<IMessageBusTransport,bool> selection = null)
		{
			lock (Transports)
			{
				var selected = Transports.AsEnumerable();

				if (selection != null)
				{
					selected = selected.Where(selection);
				}
				
				return selected.ToArray();
			}
		}

		/// <summary>
		/// Subscribes to registration changes before checking the current transports, so a change
		/// arriving between the check and the wait is not missed. Returns at once if a match
		/// already exists. The Rx Timeout faults the wait with TimeoutException if no matching
		/// change arrives within the span, and cancellation cancels it.
		/// RunContinuationsAsynchronously keeps the awaiting code off the thread that raised the
		/// change.
		/// </summary>
		public async Task<IMessageBusTransport[]> WaitForTransportAsync(Func<IMessageBusTransport, bool> selection, TimeSpan? timeout, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<IMessageBusTransport[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			var available = RegistrationChanged.Select(t=>GetTransports(selection)).Where(t=>t.Length > 0);

			if(timeout != null)
			{
				available = available.Timeout(timeout.Value);
			}

			using (var cancel = cancellationToken.Register(() => tcs.TrySetCanceled()))
			using (available.Subscribe(t=>tcs.TrySetResult(t),ex=>tcs.TrySetException(ex)))
			{
				var transports = GetTransports(selection);

				if (transports.Length > 0) return transports;

				return await tcs.Task;
			}
		}

		/// <summary>
		/// Chooses routes: for each remote host it keeps the transport whose registration route is
		/// cheapest, then groups hosts by transport. A request goes only to the single cheapest
		/// host. For example, with host A via T1 at cost 3 and via T2 at cost 1, and host B via T1
		/// at cost 2, an event yields T2:[A] and T1:[B], while a request yields only T2:[A].
		/// Registrations without a route are ignored.
		/// </summary>
		protected TransportDestinations[] GetTransports(MessageHeader header)
		{
			lock (Transports)
			{
				var destinations = from t in Transports
								   from r in t.GetRegistrations(header).Where(r => r.GetRoute() != null)
								   select new { Transport = t, Registration = r };

				var available = destinations
					.GroupBy(t => t.Registration.HostFullName)
					.Select(t => t.OrderBy(r => r.Registration.GetRoute().Cost).FirstOrDefault())
					.OrderBy(t => t.Registration.GetRoute().Cost)
					.AsEnumerable();
				
				if(header.Type == MessageType.Request)
				{
					available = available.Take(1);
				}

				return available.GroupBy(t => t.Transport)
					   .Select(t => new TransportDestinations { Transport = t.Key, To = t.Select(r => r.Registration.HostFullName).ToArray() })
					   .ToArray();
			}
		}

		/// <summary>
		/// Works like the selector-based wait, but matches on routable destinations for the header
		/// and returns as soon as GetTransports(header) is non-empty.
		/// </summary>
		protected async Task<TransportDestinations[]> WaitForTransportAsync(MessageHeader header, TimeSpan? timeout, CancellationToken cancellationToken)
		{
			var tcs = new TaskCompletionSource<TransportDestinations[]>(TaskCreationOptions.RunContinuationsAsynchronously);
			var available = RegistrationChanged.Select(t => GetTransports(header)).Where(t => t.Length > 0);

			if (timeout != null)
			{
				available = available.Timeout(timeout.Value);
			}

			using (var cancel = cancellationToken.Register(() => tcs.TrySetCanceled()))
			using (available.Subscribe(t => tcs.TrySetResult(t), ex => tcs.TrySetException(ex)))
			{
				var transports = GetTransports(header);

				if (transports.Length > 0) return transports;

				return await tcs.Task;
			}
		}

		/// <summary>
		/// Turns a timeout while waiting for a route into InvalidOperationException("No available
		/// transports").
		/// </summary>
		private async Task<TransportDestinations[]> InternalWaitForTransportAsync(MessageHeader header, TimeSpan? timeout, CancellationToken cancellationToken)
		{
			try
			{
				return await WaitForTransportAsync(header, timeout, cancellationToken);
			}
			catch(TimeoutException)
			{
				throw new InvalidOperationException("No available transports");
			}
		}

		/// <summary>
		/// Waits until this specific transport has a registration matching the message header.
		/// Responses use it so they can go back on the transport the request came in on. A timeout
		/// is reported as InvalidOperationException.
		/// </summary>
		private async Task InternalWaitForTransportAsync(IMessageBusTransport transport, IMessage message, TimeSpan? timeout, CancellationToken cancellationToken)
		{
			try
			{
				var tcs = new TaskCompletionSource<Unit>(TaskCreationOptions.RunContinuationsAsynchronously);
				var available = RegistrationChanged.Where(r => transport.GetRegistrations(message.Header).Any());

				if (timeout != null)
				{
					available = available.Timeout(timeout.Value);
				}

				using (var cancel = cancellationToken.Register(() => tcs.TrySetCanceled()))
				using (available.Subscribe(t => tcs.TrySetResult(Unit.Default), ex => tcs.TrySetException(ex)))
				{
					if (!transport.GetRegistrations(message.Header).Any())
					{
						await tcs.Task;
					}
				}
			}
			catch (TimeoutException)
			{
				throw new InvalidOperationException("No available transports");
			}
		}

		/// <summary>
		/// Recomputes the host name and registration from the current options before the base
		/// start, with no change event raised.
		/// </summary>
		protected override async Task OnStartAsync(CancellationToken cancellationToken)
		{
			HostFullName = Options.GetHostFullName();
			Registration = GetLocalRegistration();

			await base.OnStartAsync(cancellationToken);
		}

		/// <summary>
		/// Listener start-up is awaited outside any try, so a failing ListenAsync ends the work
		/// before clients run. Client failures are held in error, then rethrown with their original
		/// stack only after the listeners and transports have finished. Failures while waiting for
		/// those are ignored.
		/// </summary>
		protected override async Task OnWorkAsync(CancellationToken cancellationToken)
		{
			Logger.Debug("Starting Message Bus", Registration.ToString());

			var options = Options;
			var listeners = ServiceProvider.GetServices<IMessageBusListener>().ToArray();

			Exception error = null;

			// Listeners are started only when at least one server address is configured.
			if(options.Server != null && options.Server.Addresses != null && options.Server.Addresses.Length > 0)
			{
				await Task.WhenAll(listeners.Select(l => l.ListenAsync(this, options.Server?.Addresses, options.Server.Cost, cancellationToken)).ToList());
			}

			try
			{
				// Null Clients means no outgoing connections.
				var clients = options.Clients ?? new Dictionary<string, MessageBusOptionsClient>();

				await Task.WhenAll(clients.Select(c => RunClientAsync(c.Key, c.Value, cancellationToken)).ToList());
			}
			catch (Exception e)
			{
				error = e;
			}

			Logger.Trace($"Waiting for {listeners.Length} Listeners to finish");

			try
			{
				await Task.WhenAll(listeners.Select(l => l.WaitUntilFinishedAsync()).ToList());
			}
			catch(Exception)
			{
			}

			var transports = GetTransports();

			Logger.Trace($"Waiting for {transports.Length} Transports to finish");

			try
			{
				await Task.WhenAll(transports.Select(t => t.WaitUntilFinishedAsync()).ToList());
			}
			catch (Exception)
			{
			}

			if(error != null)
			{
				ExceptionDispatchInfo.Capture(error).Throw();
			}
		}

		/// <summary>
		/// Each non-empty address group runs its own reconnect loop at the same time as the others.
		/// The connectors are awaited in the finally block, so this returns only after they finish,
		/// even on cancellation or failure.
		/// </summary>
		private async Task RunClientAsync(string name, MessageBusOptionsClient options, CancellationToken cancellationToken)
		{
			if (options.Addresses == null || options.Addresses.Length == 0)
			{
				return;
			}

			var connectors = ServiceProvider.GetServices<IMessageBusConnector>().ToArray();

			try
			{
				await Task.WhenAll
				(
					options.Addresses
						.Where(group => group != null && group.Length > 0)
						.Select(group => RunClientGroupAsync(name, options, group, connectors, cancellationToken))
						.ToArray()
				);
			}
			finally
			{
				try
				{
					await Task.WhenAll(connectors.Select(c => c.WaitUntilFinishedAsync()).ToList());
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Tries the group's addresses in order until one connector yields a transport, then waits
		/// for that transport to end and starts over. A pass that ends in failure, or a transport
		/// that ends, leads to a delay that doubles from 100 ms up to a 10000 ms cap: 100, 200, 400
		/// … 6400, then 10000. A successful connection resets the delay to 100, so only the first
		/// failure after start or after a connection logs a warning. The loop ends only through
		/// cancellation.
		/// </summary>
		private async Task RunClientGroupAsync(string name, MessageBusOptionsClient options, string[] group, IMessageBusConnector[] connectors, CancellationToken cancellationToken)
		{
			var delay = 100;

			while(true)
			{
				List<Exception> errors = null;
				IMessageBusTransport transport = null;
				// Working copy of the group, so DNS expansion can replace entries in place without
				// changing the configured array.
				var addresses = new List<String>(group);

				for(var index = 0; index < addresses.Count;)
				{
					// Remembers where this attempt started. If it fails before index is advanced,
					// as in a DNS lookup, the catch moves past the entry instead of retrying it
					// forever.
					var position = index;

					try
					{
						var address = addresses[index];

						if (address.StartsWith("dns:"))
						{
							if (DnsClient == null) throw new NotSupportedException("Dns Client is not supported in this application");

							// The resolved URLs replace the "dns:" entry at the same index, and
							// the loop continues without advancing, so the first result is tried
							// next. An empty result just removes the entry.
							var results = await DnsClient.ResolveServiceUrlsAsync(address.Substring(4) + "._dmb._tcp", default, TimeSpan.Zero, cancellationToken);

							addresses.RemoveAt(index);
							addresses.InsertRange(index, results);
							
							continue;
						}
						else if (address.StartsWith("mdns:"))
						{
							if (DnsClient == null) throw new NotSupportedException("Multicast Dns Client is not supported in this application");

							// Everything after the first ':' that follows the service name is read
							// as the multicast wait time, falling back to zero. For example,
							// "mdns:svc:00:00:02" gives two seconds.
							var service = address.Substring(5);
							var separator = service.IndexOf(':');
							var timeout = separator < 0 ? TimeSpan.Zero : service.Substring(separator + 1).ToTimeSpan(TimeSpan.Zero);
							if (separator >= 0) service = service.Substring(0, separator);
							// Unlike "dns:", this uses the multicast protocol with the parsed wait
							// time.
							var results = await DnsClient.ResolveServiceUrlsAsync(service + "._dmb._tcp", Platform.Dns.Enums.DnsProtocol.Multicast, timeout, cancellationToken);
							
							addresses.RemoveAt(index);
							addresses.InsertRange(index, results);
							continue;
						}

						// Advanced before connecting, so a connector failure moves on to the next
						// address without relying on the position check.
						index += 1;

						transport = await RunClientConnectorsAsync(name, options, address, connectors, cancellationToken);

						if (transport != null) break;
					}
					catch(Exception e)
					{
						// Cancellation escapes the loop instead of being recorded as a connection
						// error.
						cancellationToken.ThrowIfCancellationRequested();

						if (errors == null) errors = new List<Exception>();

						errors.Add(e);

						if (index == position) index += 1;
					}
				}

				try
				{
					// When a transport was obtained, earlier address errors are discarded and only
					// a failure of the transport's own finish wait is reported. When no transport
					// was found and no errors occurred, the loop just delays.
					if(transport != null)
					{
						errors = null;
						delay = 100;

						await transport.WaitUntilFinishedAsync();
					}

					if (errors != null)
					{
						throw new AggregateException("Client connection failed", errors);
					}
				}
				catch (Exception e)
				{
					if(delay == 100) Logger.Warning(e, "Client connection failed");
				}
				
				await Task.Delay(delay, cancellationToken);

				delay = Math.Min(delay + delay, 10000);
			}
		}

		/// <summary>
		/// Tries the connectors in order and returns the first non-null transport. It returns null
		/// when every connector returned null without failing. If any failed and none connected,
		/// all errors are thrown together as an AggregateException.
		/// </summary>
		private async Task<IMessageBusTransport> RunClientConnectorsAsync(string name, MessageBusOptionsClient options, string address, IMessageBusConnector[] connectors, CancellationToken cancellationToken)
		{
			List<Exception> errors = null;

			foreach (var connector in connectors)
			{
				cancellationToken.ThrowIfCancellationRequested();

				try
				{
					var transport = await connector.ConnectAsync(this, address, name, options.Cost, cancellationToken);

					if (transport != null)
					{
						return transport;
					}
				}
				catch (Exception e)
				{
					cancellationToken.ThrowIfCancellationRequested();

					if (errors == null) errors = new List<Exception>();

					errors.Add(e);
				}
			}

			if (errors == null || errors.Count == 0) return null;

			throw new AggregateException("Client connection failed", errors);
		}

		/// <summary>
		/// Sends a Connection/Query command with no recipients straight to every current transport.
		/// It skips the filters, routing and the start wait.
		/// </summary>
		public void RequestReport()
		{
			var request = MessageBusFactory.CreateCommand(HostFullName, null, "Connection", "Query");

			SendMessage(GetTransports(), request);
		}

		/// <summary>
		/// The filters run in order. The first one returning true consumes the message: later
		/// filters are skipped, OutgoingMessages is not raised, and false tells the caller not to
		/// send.
		/// </summary>
		private async Task<Boolean> OnOutgoingMessage(IMessage message, IMessage request, CancellationToken cancellationToken)
		{
			var outgoing = new OutgoingMessage { Message = message, Request = request };

			foreach (var filter in Filters)
			{
				if (await filter.ProcessOutgoingMessageAsync(outgoing, cancellationToken))
				{
					return false;
				}
			}

			OutgoingMessagesSubject.OnNext(outgoing);

			return true;
		}

		/// <summary>
		/// Commands and events are sent with no wait for a transport. If GetTransports finds no
		/// route, the target list is empty and nothing is sent.
		/// </summary>
		public async Task SendCommandAsync(string[] to, string topic, string subject, CancellationToken cancellationToken)
		{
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

		/// <summary>
		/// A request is filtered first, then waits for the host to start and for a route. A filter
		/// that consumes it makes this return without waiting or sending.
		/// </summary>
		public async Task GetResponseAsync(string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken)
		{
			try
			{
				var request = MessageBusFactory.CreateRequest(HostFullName, to, topic, subject);

				if (!await OnOutgoingMessage(request, null, cancellationToken)) return;

				await IsStarted.WaitAsync(cancellationToken);

				// The wait for a transport and the response wait each use the timeout produced by
				// the options from the caller's value. Null means wait indefinitely.
				timeout = Options.GetRequestTimeout(timeout);

				// Throws InvalidOperationException if no route appears within the timeout.
				var targets = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);

				var responses = IncomingResponseSubject.Where(m => m.MessageHeader.IsResponse(request.Header.RequestId)).Take(1);

				if (timeout != null)
				{
					responses = responses.Timeout(timeout.Value);
				}

				// The response wait is set up before the request is sent, so a fast response
				// cannot arrive unobserved. Take(1) ends the wait at the first response carrying
				// this request id.
				using (var waiter = new MessageBusObservableWaiter(responses))
				{
					SendMessage(targets, request);

					await waiter.WaitAsync(cancellationToken);
				}
			}
			catch (Exception e)
			{
				// Every failure, including timeouts and cancellation, is logged and then rethrown
				// to the caller.
				Logger.Warning(e, "Get Response Failed");

				throw;
			}
		}

		public async Task GetResponseAsync<T>(string to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken)
		{
			try
			{
				var request = MessageBusFactory.CreateRequest(HostFullName, to, topic, subject, content);

				if (!await OnOutgoingMessage(request, null, cancellationToken)) return;

				await IsStarted.WaitAsync(cancellationToken);

				timeout = Options.GetRequestTimeout(timeout);

				var targets = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);

				var responses = IncomingResponseSubject.Where(m => m.MessageHeader.IsResponse(request.Header.RequestId)).Take(1);

				if (timeout != null)
				{
					responses = responses.Timeout(timeout.Value);
				}

				using (var waiter = new MessageBusObservableWaiter(responses))
				{
					SendMessage(targets, request);

					await waiter.WaitAsync(cancellationToken);
				}
			}
			catch (Exception e)
			{
				Logger.Warning(e, $"Get Response Failed for {topic}:{subject}");

				throw;
			}
		}

		/// <summary>
		/// Like the untyped request, but returns the result of the typed waiter. If a filter
		/// consumes the request, it returns default(R) without sending.
		/// </summary>
		public async Task<R> GetResponseAsync<R>(string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken)
		{
			try
			{
				var request = MessageBusFactory.CreateRequest(HostFullName, to, topic, subject);

				if (!await OnOutgoingMessage(request, null, cancellationToken)) return default;

				await IsStarted.WaitAsync(cancellationToken);

				timeout = Options.GetRequestTimeout(timeout);

				var targets = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);

				var responses = IncomingResponseSubject.Where(m => m.MessageHeader.IsResponse(request.Header.RequestId)).Take(1);

				if (timeout != null)
				{
					responses = responses.Timeout(timeout.Value);
				}

				using (var waiter = new MessageBusObservableWaiter<R>(this, responses))
				{
					SendMessage(targets, request);

					return await waiter.WaitAsync(cancellationToken);
				}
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

				// Only this overload sets these LoggerContext values. They are set before the
				// filters and waits run, so the warning in the catch below follows them too.
				LoggerContext.Set("MessageType", request.Header.Type);
				LoggerContext.Set("Topic", request.Header.Topic);
				LoggerContext.Set("Subject", request.Header.Subject);
				LoggerContext.Set("RequestId", request.Header.RequestId);
				LoggerContext.Set("From", request.Header.From);
				LoggerContext.Set("To", request.Header.To == null ? null : string.Join(", ", request.Header.To));

				if (!await OnOutgoingMessage(request, null, cancellationToken)) return default;

				await IsStarted.WaitAsync(cancellationToken);

				timeout = Options.GetRequestTimeout(timeout);

				var targets = await InternalWaitForTransportAsync(request.Header, timeout, cancellationToken);

				var responses = IncomingResponseSubject.Where(m => m.MessageHeader.IsResponse(request.Header.RequestId)).Take(1);

				if (timeout != null)
				{
					responses = responses.Timeout(timeout.Value);
				}

				using (var waiter = new MessageBusObservableWaiter<R>(this,responses))
				{
					SendMessage(targets, request);

					return await waiter.WaitAsync(cancellationToken);
				}
			}
			catch (Exception e)
			{
				Logger.Warning(e, $"Get Response Failed for {topic}:{subject}");
				throw;
			}
		}

		/// <summary>
		/// The response goes back only on the transport the request arrived on. That transport must
		/// have a registration matching the response header within 5 seconds, otherwise
		/// InvalidOperationException is thrown. There is no start wait, since a request was already
		/// received.
		/// </summary>
		public async Task SendResponseAsync(IncomingMessage request, CancellationToken cancellationToken)
		{
			var response = MessageBusFactory.CreateResponse(HostFullName, request.MessageHeader);

			if (!await OnOutgoingMessage(response, response, cancellationToken)) return;

			await InternalWaitForTransportAsync(request.Transport, response, TimeSpan.FromSeconds(5), cancellationToken);

			SendMessage(request.Transport, response);
		}

		public async Task SendResponseAsync<T>(IncomingMessage request, T content, CancellationToken cancellationToken)
		{
			var response = MessageBusFactory.CreateResponse(HostFullName, request.MessageHeader, content);

			if (!await OnOutgoingMessage(response, response, cancellationToken)) return;

			await InternalWaitForTransportAsync(request.Transport, response, TimeSpan.FromSeconds(5), cancellationToken);

			SendMessage(request.Transport, response);
		}

		/// <summary>
		/// A null exception leaves ErrorMessage and ErrorType null.
		/// </summary>
		public async Task SendErrorResponseAsync(IncomingMessage request, string code, Exception ex, CancellationToken cancellationToken)
		{
			var response = MessageBusFactory.CreateResponse(HostFullName, request.MessageHeader);

			response.Header.ErrorMessage = ex?.Message;
			response.Header.ErrorType = ex?.GetType().Name;
			response.Header.ErrorCode = code;

			// The filter result is not used here, so the response is sent whatever the filters
			// return.
			await OnOutgoingMessage(response, response, cancellationToken);

			await InternalWaitForTransportAsync(request.Transport, response, TimeSpan.FromSeconds(5), cancellationToken);
			
			SendMessage(request.Transport, response);
		}

		/// <summary>
		/// Untyped and typed messages follow the same path. Only the content encoding in the later
		/// SendMessage overloads differs.
		/// </summary>
		private async Task SendMessageAsync(Message message, CancellationToken cancellationToken)
		{
			if (!await OnOutgoingMessage(message, null, cancellationToken)) return;

			await IsStarted.WaitAsync(cancellationToken);

			var targets = GetTransports(message.Header);

			SendMessage(targets, message);
		}

		private async Task SendMessageAsync<T>(Message<T> message, CancellationToken cancellationToken)
		{
			if (!await OnOutgoingMessage(message, null, cancellationToken)) return;

			await IsStarted.WaitAsync(cancellationToken);

			var targets = GetTransports(message.Header);

			SendMessage(targets, message);
		}

		/// <summary>
		/// Each target transport gets the message redirected to just the hosts chosen for it by
		/// GetTransports(header).
		/// </summary>
		private void SendMessage(TransportDestinations[] targets, Message message)
		{
			targets.ForEach(t=>SendMessage(t.Transport, message.Redirect(t.To)));
		}

		private void SendMessage(TransportDestinations[] targets, MessageHeader header, string content)
		{
			targets.ForEach(t => SendMessage(t.Transport, header.Redirect(t.To), content));
		}

		private void SendMessage<T>(TransportDestinations[] targets, Message<T> message)
		{
			targets.ForEach(t => SendMessage(t.Transport, message.Redirect(t.To)));
		}

		/// <summary>
		/// Untyped messages carry null content. Typed ones are encoded by MessageConverter on each
		/// call, so once per target transport.
		/// </summary>
		private void SendMessage(IMessageBusTransport transport, Message message)
		{
			SendMessage(transport, message.Header, null);
		}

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

		/// <summary>
		/// Every send overload ends here, handing the header and encoded content to each transport.
		/// </summary>
		private void SendMessage(IEnumerable<IMessageBusTransport> transports, MessageHeader header, string content)
		{
			transports.ForEach(t => t.SendMessage(header, content));
		}

		void IMessageBusInternal.DispatchConnectionReport(IncomingMessage report)
		{
			IncomingReportSubject.OnNext(report);
		}

		/// <summary>
		/// The key joins the enum name, topic and subject, for example "Request.T.S". Registering
		/// the same key again replaces the earlier handler.
		/// </summary>
		void IMessageBusInternal.AddSubjectHandler(MessageType type, string topic, string subject, SubjectHandlerDelegate handler)
		{
			var key = string.Join(".", type, topic, subject);

			Dispatchers[key] = handler;
		}

		/// <summary>
		/// Messages without a RequestId are never treated as duplicates. Expired entries are purged
		/// on each call. Every sighting pushes the expiry to 60 seconds later, so a key seen at t=0
		/// returns false and expires at 60, and the same key seen again at t=30 returns true and
		/// now expires at 90.
		/// </summary>
		bool IMessageBusInternal.IsDuplicate(MessageHeader header)
		{
			if (String.IsNullOrEmpty(header.RequestId)) return false;

			var key = header.From + ":" + header.RequestId;
			var now = ClockService.Now;

			lock (DuplicateFilter)
			{
				foreach (var kv in DuplicateFilter.Where(v => v.Value < now).ToArray())
				{
					DuplicateFilter.Remove(kv.Key);
				}

				var result = DuplicateFilter.ContainsKey(key);

				DuplicateFilter[key] = now + TimeSpan.FromSeconds(60);

				return result;
			}
		}

		/// <summary>
		/// A response on one of this host's master topics goes to the waiting requests and stops
		/// here. A request on a slave topic is dispatched and stops here. Events and commands are
		/// dispatched and then fall through to forwarding, as do unmatched types. Messages not for
		/// this host are forwarded unchanged.
		/// </summary>
		async Task IMessageBusInternal.ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
		{
			if (((IMessageBusInternal)this).IsDuplicate(message.MessageHeader)) return;
			
			var header = message.MessageHeader;

			if (header.IsFor(HostFullName))
			{
				switch (header.Type)
				{
					case MessageType.Response:
						if (Registration.HasMasterTopic(header.Topic))
						{
							IncomingResponseSubject.OnNext(message);
							return;
						}
						break;
					case MessageType.Event:
						if (Registration.HasMasterTopic(header.Topic))
						{
							await DispatchIncomingMessageAsync(message, cancellationToken);
						}
						break;
					case MessageType.Command:
						if (Registration.HasSlaveTopic(header.Topic))
						{
							await DispatchIncomingMessageAsync(message, cancellationToken);
						}
						break;
					case MessageType.Request:
						if (Registration.HasSlaveTopic(header.Topic))
						{
							await DispatchIncomingMessageAsync(message, cancellationToken);
							return;
						}
						break;
				}
				
				// This host is removed from To before forwarding: To [self, B] is forwarded as To
				// [B], and To [self] alone stops here. When To does not list this host, for
				// instance when it is null, the header is forwarded as it is.
				if (header.To?.Contains(HostFullName) == true)
				{
					header = header.Redirect(header.To.Remove(HostFullName));

					if(header.To?.Any() != true)
					{
						return;
					}
				}
			}

			SendMessage(GetTransports(header), header, message.GetContent());
		}

		/// <summary>
		/// A missing handler is only logged, so a request without a handler gets no response. Each
		/// message runs in its own DI scope, which is disposed when the handler ends.
		/// </summary>
		private async Task DispatchIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
		{
			var header = message.MessageHeader;
			var key = string.Join(".", header.Type, header.Topic, header.Subject);
			
			if (!Dispatchers.TryGetValue(key, out var handler))
			{
				Logger.Warning("Incoming Message Missing Handler");
				return;
			}

			using (var scope = ScopeFactory.CreateScope())
			{
				using(new LoggerSection(Logger, LogLevel.Trace, "IncomingMessage"))
				try
				{
					await handler(scope, message, cancellationToken);
				}
				catch (Exception e)
				{
					// Cancellation propagates. Any other handler failure is logged, and for
					// requests an error response with a null code is sent back. A failure sending
					// that response is also only logged.
					cancellationToken.ThrowIfCancellationRequested();
					Logger.Warning(e, "Incoming Message Failed");

					try
					{
						if (message.MessageHeader.Type == MessageType.Request)
						{
							await SendErrorResponseAsync(message, null, e, cancellationToken);
						}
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
}
