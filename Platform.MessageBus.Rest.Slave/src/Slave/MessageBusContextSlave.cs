/*
 * Publishes a context's change notifications and reports who has subscribed to them. Both use the
 * subject ContextName + ".Changed", the same subject that MessageBusContextHandler registers as a
 * request.
 */
using System.Threading.Tasks;
using System.Threading;
using Platform.Signals;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;


namespace Platform.MessageBus.Rest.Slave
{
    public abstract class MessageBusContextSlave<THandlers> : MessageBusTopicSlave<THandlers>
        where THandlers : MessageBusTopicHandler
    {
        public MessageBusContextSlave(IMessageBus messageBus) : base(messageBus) { }
        protected MessageBusContextSlave(MessageBusContextSlave<THandlers> source) : base(source) { }

        public abstract string ContextName { get; }

        public Task RaiseChangedAsync(MessageBusRestChangeCollection content, CancellationToken cancellationToken)
        {
            // The notification goes to this slave's To target under its TopicName.
            return MessageBus.SendNotificationAsync(this.To, TopicName, ContextName + ".Changed", content, cancellationToken);
        }

        public SubscriptionInfo[] Subscriptions
        {
            // The subscriptions are fetched again on each read; they are not cached.
            get { return GetSubscriptions(ContextName + ".Changed"); }
        }
     }
}
