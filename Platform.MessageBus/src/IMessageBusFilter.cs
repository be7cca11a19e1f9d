using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    /// <summary>
    /// Represents a filter to observe and manipulate message flow through the service bus
    /// </summary>
    public interface IMessageBusFilter
    {
        /// <summary>
        /// Gets the service bus instance this filter belongs to
        /// </summary>
        IMessageBus MessageBus { get; }

        /// <summary>
        /// Handles a new connected transport
        /// </summary>
        /// <returns>Returns whether to add the transport or not</returns>
        Task<bool> ProcessTransportConnectedAsync(IMessageBusTransport transport, CancellationToken cancellationToken);

        /// <summary>
        /// Handles a connected transport about to shutdown
        /// </summary>
        Task ProcessTransportDisconnectingAsync(IMessageBusTransport transport, CancellationToken cancellationToken);

        /// <summary>
        /// Handles an incoming message
        /// </summary>
        /// <returns>Returns whether to handle the message or not</returns>
        Task<bool> ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken);

        /// <summary>
        /// Handles an outgoing message
        /// </summary>
        /// <returns>Returns whether to send the message or not</returns>
        Task<bool> ProcessOutgoingMessageAsync(OutgoingMessage message, CancellationToken cancellationToken);
    }
}
