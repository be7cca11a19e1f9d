/*
 * Public surface of a message bus host. It tracks transport registrations and subscriptions, and
 * it exposes observable streams of registration changes, reports, incoming messages and outgoing
 * messages. Incoming messages are routed to handlers keyed by message type, topic and subject. It
 * also sends commands, notifications, requests and responses, and the request calls return
 * awaitable replies.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.MessageBus.Models;
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Abstract {
    /// <summary>
    /// The handler receives a service scope along with the message and token, so scoped services
    /// can be resolved for that one message.
    /// </summary>
    public delegate Task SubjectHandlerDelegate(IServiceScope scope, IncomingMessage message, CancellationToken cancellationToken);

    public interface IMessageBusHost {

        String Path { get; }

        MessageBusOptions Options { get; set; }

        TransportRegistrations[] GetRegistrations();

        Task RequestReportAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Subscriptions are keyed by a message header, with an optional name and attached data.
        /// </summary>
        void AddSubscription(MessageHeader messageHeader, string name = null, object data = null);
        void RemoveSubscription(MessageHeader messageHeader, string name = null);
        SubscriptionInfo[] GetSubscriptions(Func<SubscriptionInfo, bool> selection);
        /// <summary>
        /// Waits for transports matching the selection with a nullable timeout; an array is
        /// returned, so more than one transport may match.
        /// </summary>
        Task<IMessageBusTransport[]> WaitForTransportAsync(Func<IMessageBusTransport, bool> selection, TimeSpan? timeout, CancellationToken cancellationToken);

        IObservable<TransportRegistrationChange> RegistrationChanged { get; }
        IObservable<IncomingMessage> IncomingReport { get; }
        IObservable<IncomingMessage> IncomingMessages { get; }
        IObservable<OutgoingMessage> OutgoingMessages { get; }

        /// <summary>
        /// Registers a delegate for one combination of message type, topic and subject.
        /// </summary>
        void AddSubjectHandler(MessageType type, string topic, string subject, SubjectHandlerDelegate handler);

        /// <summary>
        /// Commands and notifications accept several recipients and return only a Task, with no
        /// reply value.
        /// </summary>
        Task SendCommandAsync(string[] to, string topic, string subject, CancellationToken cancellationToken);
        Task SendCommandAsync<T>(string[] to, string topic, string subject, T content, CancellationToken cancellationToken);
        Task SendNotificationAsync(string[] to, string topic, string subject, CancellationToken cancellationToken);
        Task SendNotificationAsync<T>(string[] to, string topic, string subject, T content, CancellationToken cancellationToken);

        /// <summary>
        /// Request calls address a single recipient; the overloads vary by whether content of type
        /// T is sent and whether a reply of type R is returned.
        /// </summary>
        Task GetResponseAsync(string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<R> GetResponseAsync<R>(string to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);
        Task GetResponseAsync<T>(string to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);
        Task<R> GetResponseAsync<T, R>(string to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);

        Task SendResponseAsync(IncomingMessage request, CancellationToken cancellationToken);
        Task SendResponseAsync<T>(IncomingMessage request, T content, CancellationToken cancellationToken);
        /// <summary>
        /// Error replies carry a code and the exception instead of content.
        /// </summary>
        Task SendErrorResponseAsync(IncomingMessage request, string code, Exception ex, CancellationToken cancellationToken);
    }
}
