/*
 * Base for message bus filters that run as restartable background tasks and hook into incoming and
 * outgoing messages and transport connect and disconnect. Every hook is virtual, and by default
 * each one lets everything through.
 */
using Platform.Hosting;
using Platform.MessageBus.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus
{
    [DependencyInjection.ServiceAlias(typeof(IMessageBusFilter))]
    public abstract class MessageBusFilter : RestartableBackgroundTask, IMessageBusFilter
    {
        public MessageBusFilter(IMessageBus messageBus)
        {
            MessageBus = messageBus;
        }
        public IMessageBus MessageBus { get; }
        /// <summary>
        /// The meaning of true depends on the hook: for the message hooks it stops processing, and
        /// for ProcessTransportConnectedAsync it accepts the connection.
        /// </summary>
        public static Task<bool> StopProcessing = Task.FromResult(true);
        public static Task<bool> ContinueProcessing = Task.FromResult(false);
        public static Task<bool> AcceptConnection = Task.FromResult(true);
        public static Task<bool> DenyConnection = Task.FromResult(false);

        public virtual Task<bool> ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
        {
            return ContinueProcessing;
        }

        public virtual Task<bool> ProcessOutgoingMessageAsync(OutgoingMessage message, CancellationToken cancellationToken)
        {
            return ContinueProcessing;
        }

        public virtual Task<bool> ProcessTransportConnectedAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
        {
            return AcceptConnection;
        }

        public virtual Task ProcessTransportDisconnectingAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }
    }
}
