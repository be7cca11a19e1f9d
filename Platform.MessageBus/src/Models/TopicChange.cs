/*
 * Records one named transport's incoming topics, outgoing topics and subscriptions before and
 * after a change. It derives the added and removed sets with LINQ Except, which compares items by
 * their own equality and drops duplicates. Each computed property runs again on every access and
 * returns a new array.
 */
using Platform.Extensions;
using Platform.MessageBus.Abstract;
using System.Linq;

namespace Platform.MessageBus.Models
{
    public class TopicChange
    {
        public MessageBusTransportName Name { get; set; }

        public TopicInfo[] OldIncomingTopics { get; set; }
        public TopicInfo[] OldOutgoingTopics { get; set; }
        public SubscriptionInfo[] OldSubscriptions { get; set; }

        public TopicInfo[] NewIncomingTopics { get; set; }
        public TopicInfo[] NewOutgoingTopics { get; set; }
        public SubscriptionInfo[] NewSubscriptions { get; set; }

        /// <summary>
        /// For example, old incoming {a, b} and new {b, c} give added {c} and removed {a}. All six
        /// arrays must be non-null, because Except throws when either sequence is null.
        /// </summary>
        public TopicInfo[] AddedIncomingTopics => NewIncomingTopics.Except(OldIncomingTopics).ToArray();
        public TopicInfo[] RemovedIncomingTopics => OldIncomingTopics.Except(NewIncomingTopics)?.ToArray();

        public TopicInfo[] AddedOutgoingTopics => NewOutgoingTopics.Except(OldOutgoingTopics)?.ToArray();
        public TopicInfo[] RemovedOutgoingTopics => OldOutgoingTopics.Except(NewOutgoingTopics)?.ToArray();

        public SubscriptionInfo[] AddedSubscriptions => NewSubscriptions.Except(OldSubscriptions)?.ToArray();
        public SubscriptionInfo[] RemovedSubscriptions => OldSubscriptions.Except(NewSubscriptions)?.ToArray();
    }
}
