/*
 * Abstract base that joins the worker tracking of MessageBusTransportCollection with
 * IMessageBusListener.
 */
using Platform.DependencyInjection;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus
{
    [ServiceAlias(typeof(IMessageBusListener))]
    public abstract class MessageBusTransportListener : MessageBusTransportCollection, IMessageBusListener
    {
        /// <summary>
        /// An implementation may return before listening starts and keep the work in WorkerTask.
        /// </summary>
        public abstract Task ListenAsync(IMessageBus bus, string[] addresses,
                                         double? cost, CancellationToken cancellationToken);
    }
}
