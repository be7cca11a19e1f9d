/*
 * Declares the one server-side operation: taking a ChangeNotificationCollection of TEntity
 * changes, with cancellation, as an awaitable Task.
 */
using System.Threading;
using System.Threading.Tasks;

using Platform.MessageBus.Models;

namespace Platform.MessageBus.Data
{
    public interface IMessageBusDataServer<TEntity> where TEntity : class
    {
        Task RaiseChangeNotificationObservableAsync(ChangeNotificationCollection<TEntity> message, CancellationToken cancellationToken);
    }
}
