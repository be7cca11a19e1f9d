/*
 * Base for transports that run inside the process instead of over a socket. Messages the host
 * sends arrive in OnSendMessageAsync. There, connection commands are answered locally and
 * everything else goes to the abstract OnVirtualOutgoingMessageAsync. Messages for the host are
 * put on VirtualReceiveQueue and taken one at a time by RunReceiveMessageAsync. A dictionary of
 * host registrations describes the hosts reachable through this transport. Connecting, and each
 * Add or Remove on that dictionary, sends a Register command with the current set back into the
 * host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using Platform.Logging;
using Microsoft.Extensions.Logging;

namespace Platform.MessageBus.Virtual
{
    public abstract class MessageBusVirtualTransport : MessageBusTransport
    {
        /// <summary>
        /// Keyed by full host name, so adding a host again replaces its entry; Add, Remove and Get
        /// take a lock on the dictionary itself.
        /// </summary>
        private Dictionary<string, HostRegistration> VirtualRegistrations;

        /// <summary>
        /// Messages waiting to be delivered into the host; VirtualReceiveMessage fills it and
        /// RunReceiveMessageAsync drains it.
        /// </summary>
        private Platform.Tasks.AsyncQueue<IncomingMessage> VirtualReceiveQueue;

        /// <summary>
        /// Infinite by default; a subclass that returns a finite value makes a queue that stays
        /// empty end in a timeout and a disconnect.
        /// </summary>
        protected virtual TimeSpan ConnectionTimeout => Timeout.InfiniteTimeSpan;

        public MessageBusVirtualTransport(IServiceProvider provider) : base(provider)
        {
            VirtualRegistrations = new Dictionary<string, HostRegistration>();
            VirtualReceiveQueue = new Platform.Tasks.AsyncQueue<IncomingMessage>();
            // Default cost, replaced when Start receives a cost.
            Cost = 40;
        }


        /// <summary>
        /// Both default to empty arrays; subclasses supply the topics placed in this host's own
        /// registration in Start.
        /// </summary>
        protected virtual TopicInfo[] GetVirtualHostMasterTopics() => Array.Empty<TopicInfo>();
        protected virtual TopicInfo[] GetVirtualHostSlaveTopics() => Array.Empty<TopicInfo>();

        protected void Start(IMessageBus bus, string transportName, string hostFullName, double? cost, CancellationToken cancellationToken)
        {
            HostFullName = hostFullName;

            if(cost != null)
                Cost = cost.Value;

            // The host's own entry goes in before StartServer, so registration snapshots taken
            // after starting already contain it.
            VirtualRegistrations[hostFullName] = new HostRegistration() { 
                HostFullName = hostFullName, 
                MasterTopics = GetVirtualHostMasterTopics(), 
                SlaveTopics = GetVirtualHostSlaveTopics()
            };

            StartServer(bus, transportName, cancellationToken);            
        }

        protected override Task OnConnectedAsync(CancellationToken cancellationToken)
        {
            base.OnConnectedAsync(cancellationToken);
            // Announces the virtual hosts on connect. The registrations pass through ForTransport
            // with OutgoingRegistrations and through AddRoute with this host's name and cost. They
            // then travel as the content of a Register command, delivered through the receive
            // queue as if the remote side had sent it.
            HostRegistration[] registrations = GetVirtualRegistrations().ForTransport(OutgoingRegistrations).AddRoute(HostFullName, Cost).ToArray();
            MessageHeader header = Factory.CreateHeader(HostFullName, null, MessageType.Command, ConnectionTopic, RegisterSubject);
            VirtualReceiveMessage(new IncomingMessage(this, ClockService.Now, header, registrations));
            return Task.CompletedTask;
        }

        // Used by a given MessageBusVirtualTransport instance to receive messages from another MessageBusVirtualTransport destination instance
        public void VirtualReceiveMessage(IncomingMessage message)
        {
            VirtualReceiveQueue.Enqueue(message);
        }

        protected override async Task RunReceiveMessageAsync(CancellationToken cancellationToken)
        {
            try 
            {
                IncomingMessage message = await VirtualReceiveQueue.DequeueAsync(ConnectionTimeout, cancellationToken);
                LoggerContext.Set("RemoteHost", HostFullName);
                Logger.Trace($"Incoming Enqueue ({ReceiveQueue.Count})");
                Task task = ReceiveMessageAsync(message, cancellationToken);
                // The task is added before the continuation is attached, so the removal cannot run
                // before the add, even if the task has already finished.
                ReceiveQueue.Add(task);
                task = task.ContinueWith((t) => { ReceiveQueue.Remove(t); });
            } catch(TimeoutException)
            {
                Logger.Warning("Timeout expired");
                Disconnect();
            }
        }

        protected override Task<string> OnReceiveMessageAsync(CancellationToken cancellationToken)
        {
            // This transport receives through the queue in RunReceiveMessageAsync, not as raw
            // strings.
            throw new NotSupportedException();
        }

        // Used by a MessageBusVirtualTransport to process messages from the host
        protected override async Task OnSendMessageAsync(MessageHeader header, string content, CancellationToken cancellationToken)
        {
            // Register and Query commands are answered inside this transport, Report commands are
            // dropped, and all other messages go to OnVirtualOutgoingMessageAsync.
            if(header.Is(ConnectionTopic, RegisterSubject, MessageType.Command))
            {
                OnVirtualOutgoingRegistrationCommand(header, content);
            }
            else if (header.Is(ConnectionTopic, QuerySubject, MessageType.Command))
            {
                OnVirtualOutgoingQueryCommand(header, cancellationToken);
            }
            else if (header.Is(ConnectionTopic, ReportSubject, MessageType.Command))
            {
            }
            else
            {
                await OnVirtualOutgoingMessageAsync(header, content, cancellationToken);
            }
        }

        private void OnVirtualOutgoingRegistrationCommand(MessageHeader header, string content)
        {
            HostRegistration[] registrations = Converter.DecodeContent<HostRegistration[]>(content)!.UnLoop(HostFullName).AddCost(Cost).ToArray();
            HostRegistration[] discoveries = GetVirtualRegistrations().ForTransport(OutgoingRegistrations).AddRoute(HostFullName, Cost).ToArray();
            // Compares IncomingRegistrations with the discoveries just built. Only a difference
            // sends a new Register into the host, so a Register that changes nothing ends the
            // exchange.
            TransportRegistrationChange changes = TransportRegistrationChange.Create(this, IncomingRegistrations, discoveries);
            if(!changes.HasChanges)
                return;
            header = Factory.CreateHeader(HostFullName, null, MessageType.Command, ConnectionTopic, RegisterSubject);
            VirtualReceiveMessage(new IncomingMessage(this, ClockService.Now, header, discoveries));
        }

        private void OnVirtualOutgoingQueryCommand(MessageHeader header, CancellationToken cancellationToken)
        {
            // Answers a Query with two reports: one with the virtual registrations, and one with
            // this transport's name and OutgoingRegistrations.
            ConnectionReport[] reports = new[] { new ConnectionReport()
                                         {
                                             Registrations = GetVirtualRegistrations(),
                                         },
                                         new ConnectionReport()
                                         {
                                             TransportName = Name,
                                             Registrations = OutgoingRegistrations
                                         }};
            string[] to = new[] { header.From! };
            // The reply is addressed to the sender of the query and keeps the query's date.
            IncomingMessage message = new IncomingMessage(this, header.Date, Factory.CreateHeader(HostFullName, to, MessageType.Command, ConnectionTopic, ReportSubject), reports);
            VirtualReceiveMessage(message);
        }

        protected override Task OnSendMessageAsync(string content, CancellationToken cancellationToken)
        {
            // Outgoing raw strings are not supported; messages from the host go through the header
            // and content overload instead.
            throw new NotSupportedException();
        }

        // Used by a MessageBusVirtualTransport to receive messages into the host
        protected abstract Task OnVirtualOutgoingMessageAsync(MessageHeader header, string content, CancellationToken cancellationToken);


        // A given virtual transport contains a virtual registration database to track the host architecture
        // As typical transports are a spoke in a hub and spoke network architecture
        // This is the basis for forming connected many to many networks
        public virtual void AddVirtualRegistration(string hostFullName, HostRoute[] routes, TopicInfo[] masterTopics, TopicInfo[] slaveTopics)
        {
            HostRegistration[] oldRegistrations, newRegistrations;
            // Both snapshots are taken inside one lock, so they differ by exactly this change; the
            // notification runs after the lock is released.
            lock(VirtualRegistrations)
            {
                oldRegistrations = VirtualRegistrations.Values.ToArray();
                VirtualRegistrations[hostFullName] = new HostRegistration() { HostFullName = hostFullName, Routes = routes, MasterTopics = masterTopics, SlaveTopics = slaveTopics };
                newRegistrations = VirtualRegistrations.Values.ToArray();
            }

            OnVirtualRegistrationChanged(TransportRegistrationChange.Create(null, oldRegistrations, newRegistrations));
        }

        public virtual void RemoveVirtualRegistration(string hostFullName)
        {
            HostRegistration[] oldRegistrations, newRegistrations;
            lock(VirtualRegistrations)
            {
                oldRegistrations = VirtualRegistrations.Values.ToArray();
                // Removing a name that is not present leaves the dictionary as it was, and the
                // notification below still goes out.
                VirtualRegistrations.Remove(hostFullName);
                newRegistrations = VirtualRegistrations.Values.ToArray();
            }
            OnVirtualRegistrationChanged(TransportRegistrationChange.Create(null, oldRegistrations, newRegistrations));
        }

        public HostRegistration[] GetVirtualRegistrations()
        {
            lock(VirtualRegistrations)
            {
                // Returns a copy, so callers can enumerate it without holding the lock while other
                // threads add or remove hosts.
                return VirtualRegistrations.Values.ToArray();
            }
        }

        protected virtual void OnVirtualRegistrationChanged(TransportRegistrationChange changes)
        {
            // Re-announces the full current set, built the same way as in OnConnectedAsync, rather
            // than only the hosts that changed.
            HostRegistration[] discoveries = GetVirtualRegistrations().ForTransport(OutgoingRegistrations).AddRoute(HostFullName, Cost).ToArray();
            MessageHeader header = Factory.CreateHeader(HostFullName, null, MessageType.Command, ConnectionTopic, RegisterSubject);
            VirtualReceiveMessage(new IncomingMessage(this, ClockService.Now, header, discoveries));
        }
    }
}
