/*
 * An older static helper that repeats an action only while its failure chain holds a SqlException
 * numbered SqlRetryOptions.DeadlockDetected. Each public method keeps a local attempt count and,
 * on failure, asks ProcessDeadlockException or its async twin whether to retry. That helper picks
 * a random delay, waits and returns true to retry; otherwise the original exception is rethrown
 * unchanged with throw.
 */
using System;
using Microsoft.Data.SqlClient;
using System.Threading.Tasks;
using System.Threading;

namespace Platform.Sql
{
    [Obsolete("Use IDatabaseExceptionResolver")]
    public static class SqlDeadlockResolver
    {
        private static Random Random = new Random();

        /// <summary>
        /// retries counts retries, not attempts. With 10, failures at counts 0 through 9 retry and
        /// the failure at count 10 is rethrown, giving 11 attempts.
        /// </summary>
        public static void Retry(Action action, int retries = 10, TimeSpan? delay = null)
        {
            int count = 0;

            while (true)
            {
                try
                {
                    action();
                    break;
                }
                catch (Exception ex)
                {
                    if (ProcessDeadlockException(ex, count, retries, delay))
                    {
                        count += 1;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        /// <summary>
        /// The synchronous action runs directly; only the wait between attempts is asynchronous.
        /// </summary>
        public static async Task RetryAsync(Action action, CancellationToken cancellationToken = default, int retries = 10, TimeSpan? delay = null)
        {
            int count = 0;

            while (true)
            {
                try
                {
                    action();
                    break;
                }
                catch (Exception ex)
                {
                    if (await ProcessDeadlockExceptionAsync(ex, count, retries, delay, cancellationToken))
                    {
                        count += 1;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public static async Task RetryAsync(Func<Task> action, CancellationToken cancellationToken = default, int retries = 10, TimeSpan? delay = null)
        {
            int count = 0;

            while (true)
            {
                try
                {
                    await action();
                    break;
                }
                catch (Exception ex)
                {
                    if (await ProcessDeadlockExceptionAsync(ex, count, retries, delay, cancellationToken))
                    {
                        count += 1;
                    }
                    else
                    {
                        throw;
                    }
                }
            }
        }

        public static async Task<T> RetryAsync<T>(Func<Task<T>> func, CancellationToken cancellationToken = default, int retries = 10, TimeSpan? delay = null)
        {
            int count = 0;
            // result is definitely assigned when the loop ends, because break only follows a
            // successful await.
            T result;

            while (true)
            {
                try
                {
                    result = await func();
                    break;
                }
                catch (Exception ex)
                {
                    if (await ProcessDeadlockExceptionAsync(ex, count, retries, delay, cancellationToken))
                    {
                        count += 1;
                    }
                    else
                    {
                        throw;
                    }
                }
            }

            return result;
        }

        private static async Task<bool> ProcessDeadlockExceptionAsync(Exception ex, int count, int retries, TimeSpan? delay, CancellationToken cancellationToken)
        {
            if (delay is null)
            {
                delay = TimeSpan.FromMilliseconds(100);
            }

            // A uniform random delay in [0, base × count). With the 100 ms default, the first
            // retry (count 0) waits 0 ms and the third (count 2) waits under 200 ms.
            delay = TimeSpan.FromMilliseconds(Random.NextDouble() * delay.Value.TotalMilliseconds * count);

            Exception? exception = ex;
            while (exception != null)
            {
                if (exception is SqlException sqlException)
                {
                    // Only the first SqlException in the chain is checked, so any other number
                    // stops retrying even if a deeper link is a deadlock.
                    if (sqlException.Number != SqlRetryOptions.DeadlockDetected)
                    {
                        return false;
                    }

                    if (count == retries)
                    {
                        return false;
                    }

                    // A cancelled token makes this throw inside the caller's catch block, and that
                    // exception replaces the deadlock exception.
                    await Task.Delay(delay.Value, cancellationToken);
                    return true;
                }

                exception = exception.InnerException;
            }

            return false;
        }

        /// <summary>
        /// Works like ProcessDeadlockExceptionAsync, with the same delay formula and chain walk,
        /// but blocks the thread instead of awaiting.
        /// </summary>
        private static bool ProcessDeadlockException(Exception ex, int count, int retries, TimeSpan? delay)
        {
            if (delay is null)
            {
                delay = TimeSpan.FromMilliseconds(100);
            }

            delay = TimeSpan.FromMilliseconds(Random.NextDouble() * delay.Value.TotalMilliseconds * count);

            for (Exception? exception = ex; exception != null; exception = exception.InnerException)
            {
                if (exception is SqlException sqlException)
                {
                    if (sqlException.Number != SqlRetryOptions.DeadlockDetected)
                    {
                        return false;
                    }

                    if (count == retries)
                    {
                        return false;
                    }

                    Thread.Sleep(delay.Value);
                    return true;
                }
            }

            return false;
        }
    }
}
