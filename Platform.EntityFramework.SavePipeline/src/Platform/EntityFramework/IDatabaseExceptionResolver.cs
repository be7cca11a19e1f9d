using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework
{
    /// <summary>
    /// Attempts to resolve database lock issues.
    /// </summary>
    public interface IDatabaseExceptionResolver
    {
        /// <summary>
        /// Retries the given <paramref name="action"/> in the event of a resolvable database issue.
        /// </summary>
        /// <param name="action">The action to be executed.</param>
        void Retry(Action action);
        
        /// <summary>
        /// Retries the given <paramref name="action"/> in the event of a resolvable database issue.
        /// </summary>
        /// <param name="action">The action to be executed.</param>
        /// <param name="cancellationToken">Token to observe for cancellation requests.</param>
        /// <returns>A <see cref="Task"/> that will run to completion if the original <see cref="Task"/> completes successfully (either the first time or after retrying transient failures).</returns>
        Task RetryAsync(Action action, CancellationToken cancellationToken = default(CancellationToken));
        
        /// <summary>
        /// Retries the given <paramref name="action"/> in the event of a resolvable database issue.
        /// </summary>
        /// <param name="action">The action to be executed.</param>
        /// <param name="cancellationToken">Token to observe for cancellation requests.</param>
        /// <returns>A <see cref="Task"/> that will run to completion if the original <see cref="Task"/> completes successfully (either the first time or after retrying transient failures).</returns>
        Task RetryAsync(Func<Task> action, CancellationToken cancellationToken = default(CancellationToken));

        /// <summary>
        /// Retries the given <paramref name="func"/> in the event of a resolvable database issue.
        /// </summary>
        /// <typeparam name="T">The data type of <see cref="Task"/> instance result</typeparam>
        /// <param name="func">The function to be executed.</param>
        /// <param name="cancellationToken">Token to observe for cancellation requests.</param>
        /// <returns>A <see cref="Task"/> that when executed successfully will return a value of type T.</returns>
        Task<T> RetryAsync<T>(Func<Task<T>> func, CancellationToken cancellationToken = default(CancellationToken));
    }
}
