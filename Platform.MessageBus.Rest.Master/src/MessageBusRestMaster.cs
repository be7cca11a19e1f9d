/*
 * Acts as the client of a REST-style context on a transport host. Construction subscribes to the
 * context's publish-subscribe change messages and republishes each one through an observable. The
 * request methods send save, get and changed queries as request-response messages on topic
 * TopicName, with subject ContextName plus ".SaveChanges", ".Get" or ".Changed". Each operation
 * has four overloads that add an explicit recipient, a timeout, or both, and omitted ones are
 * passed as null.
 */
using Platform.MessageBus.Abstract;
using Platform.MessageBus.Models;

using System;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using System.Reactive;
using System.Reactive.Linq;

namespace Platform.MessageBus.Rest
{
    public abstract class MessageBusRestMaster
    {
        /// <summary>
        /// TopicName and ContextName are abstract and are read here, inside the base constructor,
        /// so their overrides run before any derived constructor body and must not rely on fields
        /// that body sets.
        /// </summary>
        public MessageBusRestMaster(IMessageBusTransportHost messageBus)
        {
            MessageBus = messageBus;

            MessageBus
                .AddSubjectHandler(MessageType.PublishSubscribe, TopicName, ContextName + ".Changed", (scope, request, cancellationToken) =>
                {
                    var item = request.GetContent<MessageBusRestChangeCollection>();

                    // Subject.OnNext calls every current observer synchronously, so observer work
                    // runs inside this transport handler, and an observer that throws makes this
                    // call throw.
                    ChangedSubject.OnNext(item);

                    return Task.CompletedTask;
                });
        }

        protected readonly IMessageBusTransportHost MessageBus;

        public abstract string TopicName { get; }
        public abstract string ContextName { get;  }

        /// <summary>
        /// Shared between the transport callback and ChangedObservable; field initializers run
        /// before the constructor body registers the handler, so the callback never finds it null.
        /// </summary>
        protected readonly Subject<MessageBusRestChangeCollection> ChangedSubject = new Subject<MessageBusRestChangeCollection>();
        /// <summary>
        /// AsObservable hides the subject, so subscribers can only observe and cannot push changes
        /// themselves.
        /// </summary>
        public IObservable<MessageBusRestChangeCollection> ChangedObservable => ChangedSubject.AsObservable();

        /// <summary>
        /// default for the string recipient is null, so no recipient is named; the next three
        /// overloads differ only in supplying a recipient, a timeout or both.
        /// </summary>
        public Task<MessageBusRestChangeCollection> SaveChangesAsync(MessageBusRestChangeCollection item, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestChangeCollection, MessageBusRestChangeCollection>(default, TopicName, ContextName + ".SaveChanges", item, null, cancellationToken);
        public Task<MessageBusRestChangeCollection> SaveChangesAsync(MessageBusRestChangeCollection item, TimeSpan? timeout, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestChangeCollection, MessageBusRestChangeCollection>(default, TopicName, ContextName + ".SaveChanges", item, timeout, cancellationToken);
        public Task<MessageBusRestChangeCollection> SaveChangesAsync(string to, MessageBusRestChangeCollection item, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestChangeCollection, MessageBusRestChangeCollection>(to, TopicName, ContextName + ".SaveChanges", item, null, cancellationToken);
        public Task<MessageBusRestChangeCollection> SaveChangesAsync(string to, MessageBusRestChangeCollection item, TimeSpan? timeout, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestChangeCollection, MessageBusRestChangeCollection>(to, TopicName, ContextName + ".SaveChanges", item, timeout, cancellationToken);

        public Task<MessageBusRestChangeCollection> GetAsync(MessageBusRestQuerySelection item, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(default, TopicName, ContextName + ".Get", item, null, cancellationToken);
        public Task<MessageBusRestChangeCollection> GetAsync(MessageBusRestQuerySelection item, TimeSpan? timeout, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(default, TopicName, ContextName + ".Get", item, timeout, cancellationToken);
        public Task<MessageBusRestChangeCollection> GetAsync(string to, MessageBusRestQuerySelection item, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(to, TopicName, ContextName + ".Get", item, null, cancellationToken);
        public Task<MessageBusRestChangeCollection> GetAsync(string to, MessageBusRestQuerySelection item, TimeSpan? timeout, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(to, TopicName, ContextName + ".Get", item, timeout, cancellationToken);

        /// <summary>
        /// Sends a query selection as a request-response call on the same ".Changed" subject that
        /// the constructor listens to as publish-subscribe.
        /// </summary>
        public Task<MessageBusRestChangeCollection> ChangedAsync(MessageBusRestQuerySelection item, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(default, TopicName, ContextName + ".Changed", item, null, cancellationToken);
        public Task<MessageBusRestChangeCollection> ChangedAsync(MessageBusRestQuerySelection item, TimeSpan? timeout, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(default, TopicName, ContextName + ".Changed", item, timeout, cancellationToken);
        public Task<MessageBusRestChangeCollection> ChangedAsync(string to, MessageBusRestQuerySelection item, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(to, TopicName, ContextName + ".Changed", item, null, cancellationToken);
        public Task<MessageBusRestChangeCollection> ChangedAsync(string to, MessageBusRestQuerySelection item, TimeSpan? timeout, CancellationToken cancellationToken) => MessageBus.GetResponseAsync<MessageBusRestQuerySelection, MessageBusRestChangeCollection>(to, TopicName, ContextName + ".Changed", item, timeout, cancellationToken);
    }
}
