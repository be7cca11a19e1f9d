/*
 * Listens on several addresses for a transport host with an optional cost; completion can be
 * awaited.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Abstract {
    public interface IMessageBusListener {

        Task ListenAsync(IMessageBusTransportHost bus, string[] addresses, double? cost, CancellationToken cancellationToken);

        Task WaitUntilFinishedAsync();
    }
}
