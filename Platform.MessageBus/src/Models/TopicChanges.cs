/*
 * Combines several TopicChange entries for one transport into net added and removed topics and
 * subscriptions. It then narrows them to the items that appear or disappear for the whole bus: an
 * item counts only when no other transport returned by IMessageBus.GetTransports still carries it.
 * The allowed and accepted sets cross each direction with the transport's configured topics of the
 * opposite direction, matching names with IsLike.
 */
using Platform.Extensions;
using Platform.MessageBus.Abstract;
using System.Linq;

namespace Platform.MessageBus.Models
{
    public class TopicChanges
    {
        public IMessageBusTransport Transport { get; set; }

        public TopicChange[] Changes { get; set; }

        /// <summary>
        /// An item added in any change is kept only if no change removed it, and the reverse holds
        /// for removals. For example, change 1 adds X, and change 2 removes X and adds Y: added is
        /// {Y}, and removed is empty, because X is cancelled out of both.
        /// </summary>
        public TopicInfo[] AddedIncomingTopics => Changes.SelectMany(c => c.AddedIncomingTopics).Except(Changes.SelectMany(c => c.RemovedIncomingTopics)).Distinct().ToArray();
        public TopicInfo[] RemovedIncomingTopics => Changes.SelectMany(c => c.RemovedIncomingTopics).Except(Changes.SelectMany(c => c.AddedIncomingTopics)).Distinct().ToArray();

        public TopicInfo[] AddedOutgoingTopics => Changes.SelectMany(c => c.AddedOutgoingTopics).Except(Changes.SelectMany(c => c.RemovedOutgoingTopics)).Distinct().ToArray();
        public TopicInfo[] RemovedOutgoingTopics => Changes.SelectMany(c => c.RemovedOutgoingTopics).Except(Changes.SelectMany(c => c.AddedOutgoingTopics)).Distinct().ToArray();

        public SubscriptionInfo[] AddedSubscriptions => Changes.SelectMany(c => c.AddedSubscriptions).Except(Changes.SelectMany(c => c.RemovedSubscriptions)).Distinct().ToArray();
        public SubscriptionInfo[] RemovedSubscriptions => Changes.SelectMany(c => c.RemovedSubscriptions).Except(Changes.SelectMany(c => c.AddedSubscriptions)).Distinct().ToArray();

        /// <summary>
        /// A topic counts as new to the bus only if no transport other than this one already has an
        /// incoming topic of that name. For example, A adds "orders" while B already has incoming
        /// "orders", so "orders" is excluded. The removal variant keeps a topic only when no other
        /// transport still has it.
        /// </summary>
        public TopicInfo[] GetAllIncomingTopicsAddedToMessageBus(IMessageBus bus)
        {
            return AddedIncomingTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.HasIncomingTopic(topic.Name)).Any()).ToArray();
        }
        public TopicInfo[] GetAllIncomingTopicsRemovedFromMessageBus(IMessageBus bus)
        {
            return RemovedIncomingTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.HasIncomingTopic(topic.Name)).Any()).ToArray();
        }

        public TopicInfo[] GetAllOutgoingTopicsAddedToMessageBus(IMessageBus bus)
        {
            return AddedOutgoingTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.HasOutgoingTopic(topic.Name)).Any()).ToArray();
        }
        public TopicInfo[] GetAllOutgoingTopicsRemovedFromMessageBus(IMessageBus bus)
        {
            return RemovedOutgoingTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.HasOutgoingTopic(topic.Name)).Any()).ToArray();
        }

        /// <summary>
        /// Subscriptions are checked with HasSubscription against the whole SubscriptionInfo rather
        /// than by topic name.
        /// </summary>
        public SubscriptionInfo[] GetAllSubscriptionsAddedToMessageBus(IMessageBus bus)
        {
            return AddedSubscriptions.Where(sub => !bus.GetTransports(t => t != Transport && t.HasSubscription(sub)).Any()).ToArray();
        }
        public SubscriptionInfo[] GetAllSubscriptionsRemovedFromMessageBus(IMessageBus bus)
        {
            return RemovedSubscriptions.Where(sub => !bus.GetTransports(t => t != Transport && t.HasSubscription(sub)).Any()).ToArray();
        }

        /// <summary>
        /// Allowed topics are net added or removed incoming topics whose name matches one of this
        /// transport's configured outgoing topics; Transport must be set before these properties
        /// are read.
        /// </summary>
        public TopicInfo[] AddedAllowedTopics => AddedIncomingTopics.Where(c => Transport.ConfiguredOutgoingTopics.Any(t => t.IsLike(c.Name))).ToArray();
        public TopicInfo[] RemovedAllowedTopics => RemovedIncomingTopics.Where(c => Transport.ConfiguredOutgoingTopics.Any(t => t.IsLike(c.Name))).ToArray();

        /// <summary>
        /// Accepted topics are the mirror case: outgoing changes matched against the configured
        /// incoming topics.
        /// </summary>
        public TopicInfo[] AddedAcceptedTopics => AddedOutgoingTopics.Where(c => Transport.ConfiguredIncomingTopics.Any(t => t.IsLike(c.Name))).ToArray();
        public TopicInfo[] RemovedAcceptedTopics => RemovedOutgoingTopics.Where(c => Transport.ConfiguredIncomingTopics.Any(t => t.IsLike(c.Name))).ToArray();

        /// <summary>
        /// Narrowed to the bus in the same way as above, using AcceptsTopic on the other
        /// transports.
        /// </summary>
        public TopicInfo[] GetAllAcceptedTopicsAddedToMessageBus(IMessageBus bus)
        {
            return AddedAcceptedTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.AcceptsTopic(topic.Name)).Any()).ToArray();
        }
        public TopicInfo[] GetAllAcceptedTopicsRemovedFromMessageBus(IMessageBus bus)
        {
            return RemovedAcceptedTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.AcceptsTopic(topic.Name)).Any()).ToArray();
        }

        /// <summary>
        /// Narrowed in the same way, using AllowsTopic on the other transports.
        /// </summary>
        public TopicInfo[] GetAllAllowedTopicsAddedToMessageBus(IMessageBus bus)
        {
            return AddedAllowedTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.AllowsTopic(topic.Name)).Any()).ToArray();
        }
        public TopicInfo[] GetAllAllowedTopicsRemovedFromMessageBus(IMessageBus bus)
        {
            return RemovedAllowedTopics.Where(topic => !bus.GetTransports(t => t != Transport && t.AllowsTopic(topic.Name)).Any()).ToArray();
        }
    }
}
