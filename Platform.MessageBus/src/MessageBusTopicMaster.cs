/*
 * Base class for topic masters: each subclass supplies TopicName and uses the transport host
 * passed to the constructor.
 */
using Platform.MessageBus.Abstract;

namespace Platform.MessageBus
{
    public abstract class MessageBusTopicMaster
    {
        protected readonly IMessageBusTransportHost MessageBus;

        public abstract string TopicName { get; }

        public MessageBusTopicMaster(IMessageBusTransportHost messageBus)
        {
            MessageBus = messageBus;
        }
    }
}
