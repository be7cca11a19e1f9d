
/*
 * Abstract base holding a message bus with topic and context names; each subclass supplies its own
 * entity name.
 */
using Platform.MessageBus.Models;


namespace Platform.MessageBus.Rest.Master
{
    public abstract class MessageBusRestMasterEntityHandler
    {
        public Platform.MessageBus.IMessageBus MessageBus { get; }

        public string TopicName { get; }
        public string ContextName { get; }

        public abstract string EntityName { get; }

        /// <summary>
        /// Arguments are stored as given, and the get-only properties keep them fixed after
        /// construction.
        /// </summary>
        public MessageBusRestMasterEntityHandler(IMessageBus messageBus, string topic, string context)
        {
            MessageBus = messageBus;

            TopicName = topic;
            ContextName = context;
        }
    }
}
