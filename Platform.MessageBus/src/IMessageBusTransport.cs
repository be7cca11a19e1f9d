using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    /// <summary>
    /// Represents a service bus transport
    /// </summary>
    public interface IMessageBusTransport
    {
        /// <summary>
        /// Gets the service bus instance this transport belongs to
        /// </summary>
        IMessageBus MessageBus { get; }

        /// <summary>
        /// Gets the used converter for message conversion
        /// </summary>
        IMessageBusConverter Converter { get; }

        /// <summary>
        /// Gets the name of the transport instance
        /// </summary>
        string Name { get; }

        /// <summary>
        /// Get the fully-qualified host name of the remote host
        /// </summary>
        string HostFullName { get; }

        /// <summary>
        /// Gets whether the transport is a client or server instance
        /// </summary>
        bool IsClient { get; }

        /// <summary>
        /// Gets all the complete list of registration the remote service bus contains
        /// </summary>
        HostRegistration[] IncomingRegistrations { get; }

        /// <summary>
        /// Gets all available remote peers
        /// </summary>
        IEnumerable<HostRegistration> GetRegistrations(MessageHeader? header);

        /// <summary>
        /// Disconnects from the remote host
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Returns after this transport has been disconnected
        /// </summary>
        Task WaitUntilFinishedAsync();

        /// <summary>
        /// Sends a message
        /// </summary>
        void SendMessage(MessageHeader header, string content);
    }
}
