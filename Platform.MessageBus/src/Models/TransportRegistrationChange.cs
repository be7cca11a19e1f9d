/*
 * Compares a transport's old and new host registrations host by host and works out what the
 * difference means for the bus. Create matches the two arrays by HostFullName into
 * HostRegistrationChange records. The topic properties merge those records into transport-wide
 * sets. The Get methods filter added or removed topics against the registrations messagebus
 * reports for every other transport, so they return only topics or hosts that no other transport
 * still covers. The two Is... methods decide whether a self registration update is needed after a
 * change on another transport or on this one.
 */
using System.Collections.Generic;
using System.Linq;

namespace Platform.MessageBus.Models
{
    public class TransportRegistrationChange
    {
        /// <summary>
        /// A host found only in the old array gets just OldRegistration, a host found only in the
        /// new array gets just NewRegistration, and a host in both gets both; a host name repeated
        /// within one array keeps its last entry. Both arrays must be non-null. Example: old [A, B]
        /// and new [B, C] give three changes, with A removed, B compared and C added.
        /// </summary>
        public static TransportRegistrationChange Create(IMessageBusTransport transport, HostRegistration[] oldRegistrations, HostRegistration[] newRegistrations)
        {
            var changes = new Dictionary<string, HostRegistrationChange>();
            foreach (var registration in oldRegistrations)
            {
                if (!changes.TryGetValue(registration.HostFullName, out var change))
                {
                    changes[registration.HostFullName] = change = new HostRegistrationChange() { HostFullName = registration.HostFullName };
                }
                change.OldRegistration = registration;
            }
            foreach (var registration in newRegistrations)
            {
                if (!changes.TryGetValue(registration.HostFullName, out var change))
                {
                    changes[registration.HostFullName] = change = new HostRegistrationChange() { HostFullName = registration.HostFullName };
                }
                change.NewRegistration = registration;
            }

            return new TransportRegistrationChange()
            {
                Transport = transport,
                Changes = changes.Values.ToArray(),
            };
        }
        /// <summary>
        /// True when any host change reports changes, and false for an empty Changes array.
        /// </summary>
        public bool HasChanges => Changes.Any(c => c.HasChanges);

        /// <summary>
        /// Scans the changes in order and returns true at the first one that meets any of the three
        /// conditions below; an empty Changes array gives false.
        /// </summary>
        public bool IsChangeInOtherTransportThatRequiresRegistrationUpdate(HostRegistration[] receivedRegistrations, HostRegistration[] outgoingRegistrations)
        {
            foreach (var change in Changes)
            {
                if (change.ChangedSlaveTopics.Any())
                {
                    // one of the slave topics has changed 
                    return true;
                }
                if (change.ChangedMasterTopics.Any(s => receivedRegistrations.WithSlaveTopic(s.Name).Any()))
                {
                    // one of the master topics has changed and the master topic is used on this transport
                    return true;
                }
                if (change.IsRoutingChanged && outgoingRegistrations.Any(r => (r.HostFullName == change.HostFullName) && (r.SlaveTopics.Any() || r.MasterTopics.Any())))
                {
                    // the routing on this transport has changed and the transport has some slave/master topics
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only slave topic changes count here, and they are matched to outgoing registrations by
        /// topic name alone.
        /// </summary>
        public bool IsChangeInThisTransportThatRequiresRegistrationUpdate(HostRegistration[] receivedRegistrations, HostRegistration[] outgoingRegistrations)
        {
            foreach (var change in Changes)
            {
                if (outgoingRegistrations.Any(o => change.ChangedSlaveTopics.Any(c => o.HasMasterTopic(c.Name))))
                {
                    // one of the changed topics on this transport is a master topic for one of the hosts we sent a self registration to, we send a self registration update
                    return true;
                }
            }
            return false;
        }

        public bool IsRoutingChanged => Changes.Any(c => c.IsRoutingChanged);


        public IMessageBusTransport Transport { get; set; }
        public HostRegistrationChange[] Changes { get; set; }



        /// <summary>
        /// Merges the per-host topic lists. Distinct relies on TopicInfo equality, so one name with
        /// two versions stays as two entries, and a null Changes gives an empty array.
        /// </summary>
        public TopicInfo[] OldSlaveTopics => Changes?.SelectMany(c => c.OldSlaveTopics).Distinct().ToArray() ?? System.Array.Empty<TopicInfo>();
        public TopicInfo[] NewSlaveTopics => Changes?.SelectMany(c => c.NewSlaveTopics).Distinct().ToArray() ?? System.Array.Empty<TopicInfo>();

        public TopicInfo[] OldMasterTopics => Changes?.SelectMany(c => c.OldMasterTopics).Distinct().ToArray() ?? System.Array.Empty<TopicInfo>();
        public TopicInfo[] NewMasterTopics => Changes?.SelectMany(c => c.NewMasterTopics).Distinct().ToArray() ?? System.Array.Empty<TopicInfo>();


        /// <summary>
        /// The set differences compare both Name and Version, so a version change counts as both
        /// added and removed. Old orders (1) and new orders (2) give Added orders (2), Removed
        /// orders (1), and Changed both. Because the sets span all hosts, a topic dropped by one
        /// host but still listed by another is neither added nor removed.
        /// </summary>
        public TopicInfo[] AddedSlaveTopics => NewSlaveTopics.Except(OldSlaveTopics).ToArray();
        public TopicInfo[] RemovedSlaveTopics => OldSlaveTopics.Except(NewSlaveTopics)?.ToArray();
        public TopicInfo[] ChangedSlaveTopics => AddedSlaveTopics.Concat(RemovedSlaveTopics).Distinct().ToArray();

        public TopicInfo[] AddedMasterTopics => NewMasterTopics.Except(OldMasterTopics).ToArray();
        public TopicInfo[] RemovedMasterTopics => OldMasterTopics.Except(NewMasterTopics)?.ToArray();
        public TopicInfo[] ChangedMasterTopics => AddedMasterTopics.Concat(RemovedMasterTopics).Distinct().ToArray();


        /// <summary>
        /// Returns hosts whose change removed a master topic with this name, skipping any host for
        /// which HasMasterTopicForHostname finds that topic in another transport's registrations.
        /// Registrations on this Transport are excluded by reference.
        /// </summary>
        public string[] GetDisconnectedMasterTopicHosts(IMessageBus messagebus, string topic)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).ToArray();
            return Changes.Where(c => c.RemovedMasterTopics.Any(t => t.Name == topic) && !others.HasMasterTopicForHostname(c.HostFullName, topic)).Select(c => c.HostFullName).ToArray();
        }

        /// <summary>
        /// Mirrors the method above for master topics that a host added.
        /// </summary>
        public string[] GetConnectedMasterTopicHosts(IMessageBus messagebus, string topic)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).ToArray();
            return Changes.Where(c => c.AddedMasterTopics.Any(t => t.Name == topic) && !others.HasMasterTopicForHostname(c.HostFullName, topic)).Select(c => c.HostFullName).ToArray();
        }

        /// <summary>
        /// These are the slave topic versions of the two methods above, checked with
        /// HasSlaveTopicForHostname.
        /// </summary>
        public string[] GetDisconnectedSlaveTopicHosts(IMessageBus messagebus, string topic)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).ToArray();
            return Changes.Where(c => c.RemovedSlaveTopics.Any(t => t.Name == topic) && !others.HasSlaveTopicForHostname(c.HostFullName, topic)).Select(c => c.HostFullName).ToArray();
        }

        public string[] GetConnectedSlaveTopicHosts(IMessageBus messagebus, string topic)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).ToArray();
            return Changes.Where(c => c.AddedSlaveTopics.Any(t => t.Name == topic) && !others.HasSlaveTopicForHostname(c.HostFullName, topic)).Select(c => c.HostFullName).ToArray();
        }



        /// <summary>
        /// Works at topic level: it takes the removed master topic names from every host and drops
        /// any name that a registration from another transport, after Expand, still has as a master
        /// topic. A name appears once for each host that removed it, with no deduplication.
        /// </summary>
        public string[] GetDisconnectedMasterTopics(IMessageBus messagebus)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).Expand().ToArray();
            return Changes.SelectMany(c => c.RemovedMasterTopics).Where(c => !others.WithMasterTopic(c.Name).Any()).Select(c => c.Name).ToArray();
        }

        /// <summary>
        /// Applies the same filter to added master topics, keeping those not offered on any other
        /// transport.
        /// </summary>
        public string[] GetConnectedMasterTopics(IMessageBus messagebus)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).Expand().ToArray();
            return Changes.SelectMany(c => c.AddedMasterTopics).Where(c => !others.WithMasterTopic(c.Name).Any()).Select(c => c.Name).ToArray();
        }

        /// <summary>
        /// These are the slave topic counterparts of the two methods above.
        /// </summary>
        public string[] GetDisconnectedSlaveTopics(IMessageBus messagebus)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).Expand().ToArray();
            return Changes.SelectMany(c => c.RemovedSlaveTopics).Where(t => !others.WithSlaveTopic(t.Name).Any()).Select(c => c.Name).ToArray();
        }

        public string[] GetConnectedSlaveTopics(IMessageBus messagebus)
        {
            var others = messagebus.GetRegistrations().Where(r => r.Transport != Transport).Expand().ToArray();
            return Changes.SelectMany(c => c.AddedSlaveTopics).Where(t => !others.WithSlaveTopic(t.Name).Any()).Select(c => c.Name).ToArray();
        }
    }
}
