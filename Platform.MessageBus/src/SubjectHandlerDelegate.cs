/*
 * Signature for bus subject handlers: DI scope, incoming message, cancellation token.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    public delegate Task SubjectHandlerDelegate(IServiceScope scope, IncomingMessage message, CancellationToken cancellationToken);
}
