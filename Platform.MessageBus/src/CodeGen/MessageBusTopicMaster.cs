/*
 * Sends commands and requests to one topic on behalf of a caller. Every call forwards to the bus
 * with TopicName and the optional To list, and requests also pass Timeout. The protected copy
 * constructor lets Clone give an independent caller the same settings. The generic subclass also
 * creates and holds a handler object for the topic.
 */
using Platform.MessageBus.Enums;

namespace Platform.MessageBus.CodeGen
{
    public abstract class MessageBusTopicMaster : IMessageBusTopicMaster
    {
        public MessageBusTopicMaster(IMessageBus messageBus)
        {
            MessageBus = messageBus;
        }

        protected MessageBusTopicMaster(MessageBusTopicMaster source)
        {
            MessageBus = source.MessageBus;
            // Copies the array reference, so the clone and its source share one To array until
            // either assigns a new one.
            To = source.To;
            Timeout = source.Timeout;
        }

        public Task GetResponseAsync(string subject, CancellationToken cancellationToken)
        {
            // Requests go to one host only: To {"a","b"} sends to "a", and a null or empty To
            // passes null as the target.
            return MessageBus.GetResponseAsync(To?.FirstOrDefault(), TopicName, subject, Timeout, cancellationToken);
        }

        public Task<R> GetResponseAsync<R>(string subject, CancellationToken cancellationToken)
        {
            return MessageBus.GetResponseAsync<R>(To?.FirstOrDefault(), TopicName, subject, Timeout, cancellationToken);
        }

        public Task GetResponseAsync<T>(string subject, T content, CancellationToken cancellationToken)
        {
            return MessageBus.GetResponseAsync(To?.FirstOrDefault(), TopicName, subject, content, Timeout, cancellationToken);
        }

        public Task<R> GetResponseAsync<T, R>(string subject, T content, CancellationToken cancellationToken)
        {
            return MessageBus.GetResponseAsync<T, R>(To?.FirstOrDefault(), TopicName, subject, content, Timeout, cancellationToken);
        }

        public Task SendCommandAsync(string subject, CancellationToken cancellationToken)
        {
            // Unlike requests, commands receive the whole To array and no Timeout.
            return MessageBus.SendCommandAsync(To, TopicName, subject, cancellationToken);
        }

        public Task SendCommandAsync<T>(string subject, T content, CancellationToken cancellationToken)
        {
            return MessageBus.SendCommandAsync(To, TopicName, subject, content, cancellationToken);
        }

        public IMessageBus MessageBus { get; }
        public abstract string TopicName { get; }

        protected internal string[]? To { get; set; }

        protected internal TimeSpan? Timeout { get; set; }

        public abstract IMessageBusTopicMaster Clone();
    }

    public abstract class MessageBusTopicMaster<THandlers> : MessageBusTopicMaster
        where THandlers : MessageBusTopicHandler
    {
        protected readonly THandlers MessageHandlers;

        public MessageBusTopicMaster(IMessageBus messageBus) : base(messageBus)
        {
            // THandlers needs a public constructor that takes the bus; otherwise Activator throws
            // MissingMethodException when this object is constructed.
            MessageHandlers = (THandlers)Activator.CreateInstance(typeof(THandlers), messageBus)!;
        }

        protected MessageBusTopicMaster(MessageBusTopicMaster<THandlers> source) : base(source)
        {
            // Clones share the source's handler instance instead of creating a new one.
            MessageHandlers = source.MessageHandlers;
        }
    }
}
