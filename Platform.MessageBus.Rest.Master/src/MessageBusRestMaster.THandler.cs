/*
 * Gives the typed master of a topic REST-style context operations over the message bus. Save and
 * get go out as request-response calls whose subject is the context name plus an operation suffix.
 * Change notifications come from the handler that the base class exposes. Each request uses the
 * base topic and timeout, and goes to the first entry of To, or to no named recipient when To is
 * null or empty.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.CodeGen;


namespace Platform.MessageBus.Rest
{
	public abstract class MessageBusRestMaster<THandler> : MessageBusTopicMaster<THandler>, IMessageBusRestMaster where THandler : MessageBusRestMasterHandler
	{
		public abstract string ContextName { get; }
		public MessageBusRestMaster(IMessageBus messageBus) : base(messageBus) { }
		protected MessageBusRestMaster(MessageBusRestMaster<THandler> source) : base(source) { }
		public IObservable<MessageBusRestChangeCollection> ChangedObservable => MessageHandlers.ChangedObservable;

		public MessageBusRestSubscription SubscribeChanges() => new MessageBusRestSubscription(this, this.ContextName);

		public Task<MessageBusRestChangeCollection> SaveChangesAsync(MessageBusRestChangeCollection item, CancellationToken cancellationToken)
		{
			// With ContextName "Shop" the subject is "Shop.SaveChanges", and GetAsync below uses
			// "Shop.Get".
			return MessageBus.GetResponseAsync<MessageBusRestChangeCollection, MessageBusRestChangeCollection>(To?.FirstOrDefault(), TopicName, this.ContextName + ".SaveChanges", item, this.Timeout, cancellationToken);
		}
		public Task<MessageBusRestChangeCollection> GetAsync(MessageBusRestQuerySelection item, CancellationToken cancellationToken)
		{
			return MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(To?.FirstOrDefault(), TopicName, this.ContextName + ".Get", item, this.Timeout, cancellationToken);
		}
	}
}
