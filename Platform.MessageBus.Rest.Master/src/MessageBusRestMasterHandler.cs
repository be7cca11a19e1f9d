/*
 * Handles change events for a context: the constructor registers an event handler on the
 * ".Changed" subject, which deserializes each message and pushes it into a private subject that
 * subscribers see through ChangedObservable.
 */
using System;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.CodeGen;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;


namespace Platform.MessageBus.Rest
{
	public abstract class MessageBusRestMasterHandler : MessageBusTopicHandler
	{
		public abstract string ContextName { get; }
		private readonly Subject<MessageBusRestChangeCollection> ChangedSubject = new Subject<MessageBusRestChangeCollection>();
		/// <summary>
		/// ContextName is abstract and read here, so its override must not depend on state that a
		/// derived constructor sets.
		/// </summary>
		public MessageBusRestMasterHandler(IMessageBus messageBus) : base(messageBus)
		{
			AddSubjectHandler(MessageType.Event, ContextName + ".Changed", ChangedHandler);
		}
		public IObservable<MessageBusRestChangeCollection> ChangedObservable => ChangedSubject.AsObservable();
		private Task ChangedHandler(IServiceScope scope, IncomingMessage request, CancellationToken cancellationToken)
		{
			MessageBusRestChangeCollection item = request.GetContent<MessageBusRestChangeCollection>();
			ChangedSubject.OnNext(item);
			return Task.CompletedTask;
		}

	}




}
