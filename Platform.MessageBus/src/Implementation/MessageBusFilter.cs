using System.Threading;
using System.Threading.Tasks;
using Platform.DependencyInjection;
using Platform.Hosting.Tasks;
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Implementation
{
    /// <summary>
    /// Class MessageBusFilter.
    /// Implements the <see cref="Platform.Hosting.Tasks.RestartableBackgroundTask" />
    /// Implements the <see cref="Platform.MessageBus.IMessageBusFilter" />
    /// </summary>
    /// <seealso cref="Platform.Hosting.Tasks.RestartableBackgroundTask" />
    /// <seealso cref="Platform.MessageBus.IMessageBusFilter" />
    [ServiceAlias(typeof(IMessageBusFilter))]
    public abstract class MessageBusFilter : RestartableBackgroundTask, IMessageBusFilter
    {
        /// <summary>
        /// These are shared completed tasks. For message hooks true means stop and false means let
        /// the message continue. For connection hooks true means accept.
        /// </summary>
        public static Task<bool> StopProcessing = Task.FromResult(true);
        public static Task<bool> ContinueProcessing = Task.FromResult(false);
        public static Task<bool> AcceptConnection = Task.FromResult(true);
        public static Task<bool> DenyConnection = Task.FromResult(false);

        public MessageBusFilter(IMessageBus messageBus)
        {
            MessageBus = messageBus;
        }

        /// <summary>
        /// Gets the message bus.
        /// </summary>
        /// <value>The message bus.</value>
        public IMessageBus MessageBus { get; }

        /// <summary>
        /// Processes the incoming message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task<bool> ProcessIncomingMessageAsync(IncomingMessage message, CancellationToken cancellationToken)
        {
            // By default the message passes to the next filter unchanged.
            return ContinueProcessing;
        }

        /// <summary>
        /// Processes the outgoing message.
        /// </summary>
        /// <param name="message">The message.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        public virtual Task<bool> ProcessOutgoingMessageAsync(OutgoingMessage message, CancellationToken cancellationToken)
        {
            return ContinueProcessing;
        }

        /// <summary>
        /// Processes the transport connected async.
        /// </summary>
        /// <param name="transport">The transport.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        public virtual Task<bool> ProcessTransportConnectedAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
        {
            // By default every transport connection is accepted.
            return AcceptConnection;
        }

        /// <summary>
        /// Processes the transport disconnecting async.
        /// </summary>
        /// <param name="transport">The transport.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Task&lt;System.Boolean&gt;.</returns>
        public virtual Task ProcessTransportDisconnectingAsync(IMessageBusTransport transport, CancellationToken cancellationToken)
        {
            // Disconnection cannot be vetoed, so this hook returns no result.
            return Task.CompletedTask;
        }
    }
}
