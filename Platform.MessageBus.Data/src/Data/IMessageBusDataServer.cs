/*
 * Declares one asynchronous method that accepts a ChangeNotification of the entity type, with
 * cancellation.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus.Data
{
    public interface IMessageBusDataServer<TEntity>
        where TEntity : class
    {
        Task RaiseChangeNotificationObservableAsync(ChangeNotification<TEntity> message, CancellationToken cancellationToken);
    }
}
