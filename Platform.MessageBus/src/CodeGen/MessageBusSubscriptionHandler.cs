/*
 * Gives derived handlers access to the bus subscription registry by casting the injected bus to
 * IMessageBusInternal and passing each call straight through. Every call throws
 * InvalidCastException if the bus does not implement that interface.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.CodeGen
{
    public abstract class MessageBusSubscriptionHandler
    {
        protected readonly IMessageBus MessageBus;

        public MessageBusSubscriptionHandler(IMessageBus messageBus)
        {
            MessageBus = messageBus;
        }

        protected SubscriptionInfo[] GetSubscriptions(Func<SubscriptionInfo, bool> selection)
        {
            return ((IMessageBusInternal)MessageBus).GetSubscriptions(selection);
        }

        /// <summary>
        /// Name and data default to null and are forwarded unchanged.
        /// </summary>
        protected void AddSubscription(MessageHeader messageHeader, string? name = null, object? data = null)
        {
            ((IMessageBusInternal)MessageBus).AddSubscription(messageHeader, name, data);
        }

        protected void RemoveSubscription(MessageHeader messageHeader, string? name = null)
        {
            ((IMessageBusInternal)MessageBus).RemoveSubscription(messageHeader, name);
        }
    }
}
