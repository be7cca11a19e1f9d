/*
 * Runs the start and run steps of a background task by resolving TTask from a new service scope
 * for each call and handing it this instance typed as TBackgroundTask.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Hosting.Tasks
{
    public abstract class WorkerBackgroundTask<TBackgroundTask, TTask> : WorkerBackgroundTask
        where TBackgroundTask : WorkerBackgroundTask<TBackgroundTask, TTask>
        where TTask : IWorkerTask<TBackgroundTask, TTask>
    {
        protected override async Task<TimeSpan?> StartTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            // The scope is disposed after the awaited call finishes, so the task and its scoped
            // dependencies live only for this one start.
            using var scope = ServiceProvider.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<TTask>().StartAsync(now, (TBackgroundTask)this, cancellationToken);
        }

        protected override async Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            using var scope = ServiceProvider.CreateScope();
            return await scope.ServiceProvider.GetRequiredService<TTask>().RunAsync(now, (TBackgroundTask)this, cancellationToken);
        }
    }
}
