/*
 * Declares work hosted by the item-queuing WorkerBackgroundTask<TItem,TBackgroundTask,TTask>, so
 * RunAsync can take queued items through the host's Dequeue. Each call receives the current time
 * and the host; a non-null result reschedules the host, and the default StartAsync returns null.
 */
namespace Platform.Services.Abstract;
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.Services.Hosted;

public interface IWorkerTask<TItem,TBackgroundTask,TTask> 
    where TBackgroundTask : WorkerBackgroundTask<TItem,TBackgroundTask,TTask>
    where TTask : IWorkerTask<TItem,TBackgroundTask,TTask>
{
    Task<TimeSpan?> RunAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken);

    Task<TimeSpan?> StartAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken) => Task.FromResult<TimeSpan?>(default);
}
