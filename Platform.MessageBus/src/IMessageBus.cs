using Platform.MessageBus.Implementation;
using Platform.MessageBus.Enums;
using Platform.MessageBus.Models;
using System.Reactive.Subjects;

namespace Platform.MessageBus
{
    /// <summary>
    /// Represents a service bus
    /// </summary>
    public interface IMessageBus
    {
        /// <summary>
        /// Gets the fully qualified host name
        /// </summary>
        string HostFullName { get; }

        /// <summary>
        /// Gets or sets the message bus options
        /// </summary>
        MessageBusOptions Options { get; set; }

        /// <summary>
        /// Gets the currently published slave topics
        /// </summary>
        TopicInfo[] AvailableLocalMasterTopics { get; }

        /// <summary>
        /// Gets the currently published master topics
        /// </summary>
        TopicInfo[] AvailableLocalSlaveTopics { get; }

        /// <summary>
        /// Sets the currently published local topics
        /// </summary>
        void SetLocalTopics(TopicInfo[] slaveTopics, TopicInfo[] masterTopics);

        /// <summary>
        /// Gets the current registration state
        /// </summary>
        TransportRegistrations[] GetRegistrations();

        /// <summary>
        /// Requests a report of all members
        /// </summary>
        void RequestReport();

        /// <summary>
        /// Gets all or selected connected transports
        /// </summary>
        IMessageBusTransport[] GetTransports(Func<IMessageBusTransport, bool>? selection = null);

        /// <summary>
        /// Waits until one or more transports are available for request
        /// </summary>
        Task<IMessageBusTransport[]> WaitForTransportAsync(Func<IMessageBusTransport, bool> selection, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Emits when any host registration information has changed
        /// </summary>
        IObservable<TransportRegistrationChange> RegistrationChanged { get; }

        /// <summary>
        /// Emits when a connection report is received
        /// </summary>
        IObservable<IncomingMessage> IncomingReport { get; }

        /// <summary>
        /// Emits any incoming message that was recognized by this bus
        /// </summary>
        IObservable<IncomingMessage> IncomingMessages { get; }

        /// <summary>
        /// Emits any outgoing message
        /// </summary>
        IObservable<OutgoingMessage> OutgoingMessages { get; }

        /// <summary>
        /// Sends a command without content
        /// </summary>
        Task SendCommandAsync(string[]? to, string topic, string subject, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a command
        /// </summary>
        Task SendCommandAsync<T>(string[]? to, string topic, string subject, T content, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a notification
        /// </summary>
        Task SendNotificationAsync(string[]? to, string topic, string subject, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a notification
        /// </summary>
        Task SendNotificationAsync<T>(string[]? to, string topic, string subject, T content, CancellationToken cancellationToken);
 
        /// <summary>
        /// Sends a request
        /// </summary>
        Task GetResponseAsync(string? to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a request
        /// </summary>
        Task<R> GetResponseAsync<R>(string? to, string topic, string subject, TimeSpan? timeout, CancellationToken cancellationToken);
   
        /// <summary>
        /// Sends a request
        /// </summary>
        Task GetResponseAsync<T>(string? to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a request
        /// </summary>
        Task<R> GetResponseAsync<T, R>(string? to, string topic, string subject, T content, TimeSpan? timeout, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a response for the given request
        /// </summary>
        Task SendResponseAsync(IncomingMessage request, CancellationToken cancellationToken);

        /// <summary>
        /// Sends a response for the given request
        /// </summary>
        Task SendResponseAsync<T>(IncomingMessage request, T content, CancellationToken cancellationToken);

        /// <summary>
        /// Sends an error response
        /// </summary>
        Task SendErrorResponseAsync(IncomingMessage request, string code, Exception ex, CancellationToken cancellationToken);
    }
}
