/*
 * Contract for publishing a notification serially or in parallel, each call taking a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Obsolete
{
    public interface IAsyncObserver<TItem>
    {
        Task PublishSerialAsync(TItem notification, CancellationToken cancellationToken);
        Task PublishParallelAsync(TItem notification, CancellationToken cancellationToken);
    }
}
