/*
 * Base class for topic slaves: each subclass supplies TopicName and uses the transport host given
 * at construction.
 */
using Platform.MessageBus.Abstract;

namespace Platform.MessageBus
{
    public abstract class MessageBusTopicSlave
    {
        protected readonly IMessageBusTransportHost MessageBus;


        public abstract string TopicName { get; }

        public MessageBusTopicSlave(IMessageBusTransportHost messageBus)
        {
            MessageBus = messageBus;
        }
    }
}
