/*
 * Connects a transport host to an address, returning the new transport, and lets callers await the
 * connector's completion.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Abstract {
    public interface IMessageBusConnector {

        Task<IMessageBusTransport> ConnectAsync(IMessageBusTransportHost bus, string address, string name, double? cost, CancellationToken cancellationToken);

        Task WaitUntilFinishedAsync();
    }
}
