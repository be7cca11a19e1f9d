/*
 * Declares work that WorkerBackgroundTask<TBackgroundTask,TTask> resolves from a new scope and
 * calls with the current time and itself as host; a returned delay reschedules the host, while
 * null leaves its schedule as it is. StartAsync defaults to returning null.
 */
namespace Platform.Services.Abstract;
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.Services.Hosted;

public interface IWorkerTask<TBackgroundTask,TTask> 
    where TBackgroundTask : WorkerBackgroundTask<TBackgroundTask,TTask>
    where TTask : IWorkerTask<TBackgroundTask,TTask>
{
    Task<TimeSpan?> RunAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken);

    Task<TimeSpan?> StartAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken) => Task.FromResult<TimeSpan?>(default);
}
