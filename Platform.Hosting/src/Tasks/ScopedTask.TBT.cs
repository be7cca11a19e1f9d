/*
 * Base class for tasks resolved from a fresh service scope on every call; subclasses implement
 * only RunAsync.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.DependencyInjection;

namespace Platform.Hosting.Tasks
{
    [Scoped]
    public abstract class ScopedTask<TBackgroundTask, TTask> : IWorkerTask<TBackgroundTask, TTask>
        where TBackgroundTask : WorkerBackgroundTask<TBackgroundTask, TTask>
        where TTask : IWorkerTask<TBackgroundTask, TTask>
    {
        /// <summary>
        /// host is the calling background task, typed as its concrete class.
        /// </summary>
        public abstract Task<TimeSpan?> RunAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken);
    }
}
