/*
 * Base for slaves that talk to one named context over the bus. It publishes change notifications
 * for that context and exposes only the subscriptions registered for its "Changed" subject.
 */
using Microsoft.EntityFrameworkCore;
using Platform.MessageBus.Models;
using System.Threading;
using System.Threading.Tasks;
namespace Platform.MessageBus.Rest;
public abstract class MessageBusContextSlave<THandlers> : CodeGen.MessageBusTopicSlave<THandlers> where THandlers: CodeGen.MessageBusTopicHandler
{
    public abstract string ContextName { get; }
    public MessageBusContextSlave(IMessageBus messageBus) : base(messageBus)
    {
    }
    protected MessageBusContextSlave(MessageBusContextSlave<THandlers> source) : base(source)
    {
    }
    public Task RaiseChangedAsync(MessageBusRestChangeCollection content, CancellationToken cancellationToken)
    {
        // Topic is "ContextName@TopicName" and subject "ContextName.Changed", e.g. "Sales@Orders"
        // with "Sales.Changed".
        return MessageBus.SendNotificationAsync(To, $"{ContextName}@{TopicName}", $"{ContextName}.Changed", content, cancellationToken);
    }
    public new SubscriptionInfo[] Subscriptions=> GetSubscriptions($"{ContextName}.Changed");
}
