/*
 * Abstract base that joins the worker tracking of MessageBusTransportCollection with
 * IMessageBusConnector.
 */
using Platform.DependencyInjection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus
{
    [ServiceAlias(typeof(IMessageBusConnector))]
    public abstract class MessageBusTransportConnector : MessageBusTransportCollection, IMessageBusConnector
    {
        /// <summary>
        /// Returns a started transport; the WS implementation returns null for addresses it does
        /// not handle.
        /// </summary>
        public abstract Task<IMessageBusTransport?> ConnectAsync(IMessageBus bus, string address, string name,
                                                                   double? cost, CancellationToken cancellationToken);
    }
}
