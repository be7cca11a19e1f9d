/*
 * Queue-aware variant of the scoped task base, paired with background tasks that hold items;
 * subclasses implement only RunAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.DependencyInjection;

namespace Platform.Hosting.Tasks
{
    [Scoped]
    public abstract class ScopedTask<TItem, TBackgroundTask, TTask> : IWorkerTask<TItem, TBackgroundTask, TTask>
        where TBackgroundTask : WorkerBackgroundTask<TItem, TBackgroundTask, TTask>
        where TTask : IWorkerTask<TItem, TBackgroundTask, TTask>
    {
        /// <summary>
        /// host gives access to the calling background task, including its item queue.
        /// </summary>
        public abstract Task<TimeSpan?> RunAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken);
    }
}
