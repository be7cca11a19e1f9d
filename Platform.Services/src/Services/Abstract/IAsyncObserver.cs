/*
 * Declares publishing one notification either serially or in parallel, each awaitable and
 * cancellable.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services.Abstract;

public interface IAsyncObserver<TItem>
{
    Task PublishSerialAsync(TItem notification, CancellationToken cancellationToken);

    Task PublishParallelAsync(TItem notification, CancellationToken cancellationToken);
}
