/*
 * Hooks for transport connection and disconnection and for incoming and outgoing messages; the
 * connect and message hooks return a bool, while the disconnecting hook returns nothing.
 */
using Platform.MessageBus.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Abstract {
    public interface IMessageBusFilter {

        Task<bool> ProcessTransportConnectedAsync(IMessageBusTransport transport, CancellationToken cancellationToken);
        Task ProcessTransportDisconnectingAsync(IMessageBusTransport transport, CancellationToken cancellationToken);

        Task<bool> ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken);
        Task<bool> ProcessOutgoingMessageAsync(OutgoingMessage message, CancellationToken cancellationToken);
    }
}
