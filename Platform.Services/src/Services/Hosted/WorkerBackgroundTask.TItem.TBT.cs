/*
 * Binds the item-queuing worker loop to a TTask service: every start and every run opens a new DI
 * scope, resolves TTask there, and calls it with the current time and this host cast to
 * TBackgroundTask. The scope is disposed after each call, and the task's returned delay goes back
 * to the base loop for rescheduling.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.Services.Abstract;

namespace Platform.Services.Hosted;

public abstract class WorkerBackgroundTask<TItem,TBackgroundTask,TTask> : WorkerBackgroundTask<TItem>
    where TBackgroundTask : WorkerBackgroundTask<TItem,TBackgroundTask,TTask>
    where TTask : IWorkerTask<TItem,TBackgroundTask,TTask>
{
    protected override async Task<TimeSpan?> StartTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        
        var task = scope.ServiceProvider.GetRequiredService<TTask>();
        
        return await task.StartAsync(now, (TBackgroundTask)this, cancellationToken);
    }

    protected override async Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        
        var task = scope.ServiceProvider.GetRequiredService<TTask>();
        
        // The task can read this host's queue through Dequeue because it receives the host itself.
        return await task.RunAsync(now, (TBackgroundTask) this, cancellationToken);
    }
}
