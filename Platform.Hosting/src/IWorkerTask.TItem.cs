using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;

namespace Platform.Hosting
{
    /// <summary>
    /// Defines the <see cref="IWorkerTask{TItem, TBackgroundTask, TTask}" />.
    /// </summary>
    public interface IWorkerTask<TItem, TBackgroundTask, TTask> where TBackgroundTask : WorkerBackgroundTask<TItem, TBackgroundTask, TTask> where TTask : IWorkerTask<TItem, TBackgroundTask, TTask>
    {
        /// <summary>
        /// Processes the item.
        /// </summary>
        /// <param name="now">The now.</param>
        /// <param name="host">The host.</param>
        /// <param name="cancellationToken">The cancellationToken.</param>
        /// <returns>A Task.</returns>
        Task<TimeSpan?> RunAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken);

        /// <summary>
        /// Starts the task.
        /// </summary>
        /// <param name="now">The now.</param>
        /// <param name="host">The host.</param>
        /// <param name="cancellationToken">The cancellationToken.</param>
        /// <returns>A Task.</returns>
        Task<TimeSpan?> StartAsync(DateTimeOffset now, TBackgroundTask host, CancellationToken cancellationToken) => Task.FromResult(default(TimeSpan?));
    }
}
