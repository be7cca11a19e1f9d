/*
 * Same per-call scoping as the itemless variant, for background tasks that also hold a queue of
 * TItem; TTask receives this instance typed as TBackgroundTask.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Hosting.Tasks
{
    public abstract class WorkerBackgroundTask<TItem, TBackgroundTask, TTask> : WorkerBackgroundTask<TItem>
        where TBackgroundTask : WorkerBackgroundTask<TItem, TBackgroundTask, TTask>
        where TTask : IWorkerTask<TItem, TBackgroundTask, TTask>
    {
        protected override async Task<TimeSpan?> StartTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            using var scope = ServiceProvider.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<TTask>().StartAsync(now, (TBackgroundTask)this, cancellationToken);
        }

        protected override async Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            // Awaiting inside the using block matters: returning the task unawaited would dispose
            // the scope while the run is still going.
            using var scope = ServiceProvider.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<TTask>().RunAsync(now, (TBackgroundTask)this, cancellationToken);
        }
    }
}
