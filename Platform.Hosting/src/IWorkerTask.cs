/*
 * A unit of work run by a WorkerBackgroundTask, with generic constraints that tie the task type
 * and its host type to each other. Both methods return an optional TimeSpan, and StartAsync
 * defaults to a completed null result.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    /// <summary>
    /// Task executed by a background task
    /// </summary>
    public interface IWorkerTask<TBackgroundTask, TTask>
        where TBackgroundTask : WorkerBackgroundTask<TBackgroundTask, TTask>
        where TTask : IWorkerTask<TBackgroundTask, TTask>
    {
        Task<TimeSpan?> RunAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken);

        Task<TimeSpan?> StartAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken) => Task.FromResult<TimeSpan?>(default);
    }
}
