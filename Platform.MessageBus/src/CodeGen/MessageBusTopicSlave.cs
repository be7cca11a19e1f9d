/*
 * Slave-side counterpart of the topic master: it sends notifications for one topic to the hosts in
 * To. It also lists the bus subscriptions that match this topic and a given subject. The copy
 * constructor carries over the bus and To for Clone, and the generic subclass creates or shares a
 * THandlers instance just as the master does.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.CodeGen
{
    /// <summary>
    /// Defines methods that can be called on the slave side of a topic.
    /// </summary>
    public abstract class MessageBusTopicSlave : IMessageBusTopicSlave
    {
        public MessageBusTopicSlave(IMessageBus messageBus)
        {
            MessageBus = messageBus;
        }

        protected MessageBusTopicSlave(MessageBusTopicSlave source)
        {
            MessageBus = source.MessageBus;
            To = source.To;
        }

        public IMessageBus MessageBus { get; }
        public abstract string TopicName { get; }

        protected internal string[]? To { get; set; }  

        public Task SendNotificationAsync(string subject, CancellationToken cancellationToken)
        {
            return MessageBus.SendNotificationAsync(To, TopicName, subject, cancellationToken);
        }

        public Task SendNotificationAsync<T>(string subject, T content, CancellationToken cancellationToken)
        {
            return MessageBus.SendNotificationAsync<T>(To, TopicName, subject, content, cancellationToken);
        }

        public SubscriptionInfo[] GetSubscriptions(string subject)
        {
            // A subscription is returned only when IsLike holds both for its topic against
            // TopicName and for its subject against the given subject. The cast requires the bus
            // to implement IMessageBusInternal.
            return ((IMessageBusInternal)MessageBus).GetSubscriptions(f => f.TopicName.IsLike(TopicName) && f.SubjectName.IsLike(subject));
        }

        public abstract IMessageBusTopicSlave Clone();
    }

    /// <summary>
    /// Defines methods that can be called on the slave side of a topic.
    /// </summary>
    public abstract class MessageBusTopicSlave<THandlers> : MessageBusTopicSlave
        where THandlers : MessageBusTopicHandler
    {
        protected readonly THandlers MessageHandlers;

        public MessageBusTopicSlave(IMessageBus messageBus) : base(messageBus)
        {
            // Same construction rule as the master: THandlers must accept the bus as its only
            // constructor argument.
            MessageHandlers = (THandlers)Activator.CreateInstance(typeof(THandlers), messageBus)!;
        }

        protected MessageBusTopicSlave(MessageBusTopicSlave<THandlers> source) : base(source)
        {
            MessageHandlers = source.MessageHandlers;
        }
    }
}
