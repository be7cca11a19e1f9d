/*
 * Base for generated subject handlers: it holds the incoming message and adds or removes
 * subscriptions through that message's transport message bus, cast to IMessageBusInternal.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.CodeGen
{
    public abstract class MessageBusSubjectHandler : IMessageBusSubjectHandler
    {
        public IncomingMessage Message { get; set; }
        /// <summary>
        /// Message must be set before either method is called.
        /// </summary>
        protected void AddSubscription(MessageHeader messageHeader, string name = null, object data = null)
        {
            ((IMessageBusInternal)Message?.Transport.MessageBus).AddSubscription(messageHeader, name, data);
        }
        protected void RemoveSubscription(MessageHeader messageHeader, string name = null)
        {
            ((IMessageBusInternal)Message?.Transport.MessageBus).RemoveSubscription(messageHeader, name);
        }
    }
}
