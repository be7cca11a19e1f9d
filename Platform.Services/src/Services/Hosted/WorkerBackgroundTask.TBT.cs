/*
 * Binds the worker loop to a TTask service: each start and each run creates a fresh DI scope,
 * resolves TTask from it, and passes the current time and this host cast to TBackgroundTask. The
 * scope, and with it any scoped dependencies of the task, is disposed when the call finishes. The
 * returned delay flows back to the base loop for rescheduling.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.Services.Abstract;

namespace Platform.Services.Hosted;

public abstract class WorkerBackgroundTask<TBackgroundTask,TTask> : WorkerBackgroundTask
    where TBackgroundTask : WorkerBackgroundTask<TBackgroundTask,TTask>
    where TTask : IWorkerTask<TBackgroundTask,TTask>
{
    protected override async Task<TimeSpan?> StartTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        
        var task = scope.ServiceProvider.GetRequiredService<TTask>();
        
        // The cast succeeds only if the concrete class is TBackgroundTask or derives from it;
        // otherwise it throws InvalidCastException.
        return await task.StartAsync(now, (TBackgroundTask)this, cancellationToken);
    }
    
    protected override async Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        
        var task = scope.ServiceProvider.GetRequiredService<TTask>();
        
        return await task.RunAsync(now, (TBackgroundTask) this, cancellationToken);
    }
}
