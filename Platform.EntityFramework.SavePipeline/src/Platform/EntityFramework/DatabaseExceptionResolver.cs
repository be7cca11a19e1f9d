/*
 * Retries a database operation that fails with a deadlock or a concurrency conflict, waiting
 * between attempts with an exponential backoff built on the random service. Each Retry and
 * RetryAsync overload runs the same loop: it invokes the action, and on an exception it asks
 * ProcessException(Async) whether to retry. The answer is yes only while retries remain and the
 * exception chain holds a deadlock or concurrency error, and then only after sleeping or awaiting
 * the next delay. Any other exception, or a failure once the retries are used up, is rethrown
 * unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Platform.EntityFramework.ExceptionProcessing;
using Platform.Delays;
using Platform.Services;
using Platform.DependencyInjection;

namespace Platform.EntityFramework
{
    [Singleton(typeof(IDatabaseExceptionResolver))]
    public class DatabaseExceptionResolver : IDatabaseExceptionResolver
    {
        private readonly IRandomService RandomService;
        /// <summary>
        /// Read through CurrentValue: Retries is re-read at every check, Delay once per call.
        /// </summary>
        private readonly IOptionsMonitor<DatabaseExceptionResolverOptions> Options;

        public DatabaseExceptionResolver(IOptionsMonitor<DatabaseExceptionResolverOptions> options, IRandomService randomService)
        {
            Options = options;
            RandomService = randomService;
        }

        /// <summary>
        /// Blocking variant: the action and every wait run on the calling thread.
        /// </summary>
        public void Retry(Action action)
        {
            // A fresh backoff for each call, so delays restart from the first step for every
            // operation.
            var delay = new ExponentialBackoffDelayAlgorithm(RandomService, Options.CurrentValue.Delay);

            var count = 0;

            while (true)
            {
                try
                {
                    action();

                    break;
                }
                catch (Exception ex)
                {
                    if (!ProcessException(ex, count, delay))
                    {
                        throw;
                    }
                }

                // count holds how many failures have already been retried. With Retries = 3,
                // failures at counts 0, 1 and 2 are retried and the next is rethrown, so at most
                // four attempts run.
                count++;
            }
        }

        private bool ProcessException(Exception ex, int count, ExponentialBackoffDelayAlgorithm delay)
        {
            if (HasRetriesLeft(count))
            {
                // Deadlock is checked before concurrency, and either match waits once, so an
                // exception matching both still waits for only one delay.
                if (ProcessDeadlockException(ex, delay))
                {
                    return true;
                }

                if (ProcessConcurrencyException(ex, delay))
                {
                    return true;
                }
            }

            return false;
        }

        private bool ProcessDeadlockException(Exception ex, ExponentialBackoffDelayAlgorithm delay)
        {
            if (!IsDeadlockException(ex))
            {
                return false;
            }

            // Blocks the calling thread for the backoff delay.
            Thread.Sleep(delay.GetDelay());

            return true;
        }

        private bool ProcessConcurrencyException(Exception ex, ExponentialBackoffDelayAlgorithm delay)
        {
            if (!IsConcurrencyException(ex))
            {
                return false;
            }

            Thread.Sleep(delay.GetDelay());

            return true;
        }

        /// <summary>
        /// Runs the synchronous action on the calling thread; only the wait between attempts is
        /// asynchronous and cancellable.
        /// </summary>
        public async Task RetryAsync(Action action, CancellationToken cancellationToken = default)
        {
            var delay = new ExponentialBackoffDelayAlgorithm(RandomService, Options.CurrentValue.Delay);

            var count = 0;

            while (true)
            {
                try
                {
                    action();

                    break;
                }
                catch (Exception ex)
                {
                    // A cancelled token makes Task.Delay throw, and that cancellation exception
                    // escapes in place of the original error.
                    var processed = await ProcessExceptionAsync(ex, count, delay, cancellationToken);
                    if (!processed)
                    {
                        throw;
                    }
                }

                count++;
            }
        }

        public async Task RetryAsync(Func<Task> action, CancellationToken cancellationToken = default)
        {
            var delay = new ExponentialBackoffDelayAlgorithm(RandomService, Options.CurrentValue.Delay);

            var count = 0;

            while (true)
            {
                try
                {
                    await action();

                    break;
                }
                catch (Exception ex)
                {
                    var processed = await ProcessExceptionAsync(ex, count, delay, cancellationToken);
                    if (!processed)
                    {
                        throw;
                    }
                }

                count++;
            }
        }

        public async Task<T> RetryAsync<T>(Func<Task<T>> func, CancellationToken cancellationToken = default)
        {
            var delay = new ExponentialBackoffDelayAlgorithm(RandomService, Options.CurrentValue.Delay);

            var count = 0;

            while (true)
            {
                try
                {
                    // Returns the first successful result; the loop continues only after a retried
                    // failure.
                    return await func();
                }
                catch (Exception ex)
                {
                    var processed = await ProcessExceptionAsync(ex, count, delay, cancellationToken);
                    if (!processed)
                    {
                        throw;
                    }
                }

                count++;
            }
        }

        private async Task<bool> ProcessExceptionAsync(Exception ex, int count, ExponentialBackoffDelayAlgorithm delay, CancellationToken cancellationToken)
        {
            if (HasRetriesLeft(count))
            {
                if (await ProcessDeadlockExceptionAsync(ex, delay, cancellationToken))
                {
                    return true;
                }

                if (await ProcessConcurrencyExceptionAsync(ex, delay, cancellationToken))
                {
                    return true;
                }
            }

            return false;
        }

        private async Task<bool> ProcessDeadlockExceptionAsync(Exception ex, ExponentialBackoffDelayAlgorithm delay, CancellationToken cancellationToken)
        {
            if (!IsDeadlockException(ex))
            {
                return false;
            }

            await Task.Delay(delay.GetDelay(), cancellationToken);

            return true;
        }

        private async Task<bool> ProcessConcurrencyExceptionAsync(Exception ex, ExponentialBackoffDelayAlgorithm delay, CancellationToken cancellationToken)
        {
            if (!IsConcurrencyException(ex))
            {
                return false;
            }

            await Task.Delay(delay.GetDelay(), cancellationToken);

            return true;
        }

        /// <summary>
        /// A null or zero Retries means no retries: the first matching failure is rethrown.
        /// </summary>
        private bool HasRetriesLeft(int count)
        {
            return Options.CurrentValue.Retries is { } n && count < n;
        }

        /// <summary>
        /// Walks the InnerException chain. A DbUpdateDeadlockException at any depth counts, but the
        /// first SqlException reached decides alone (true only for number 1205), and nothing below
        /// it is examined.
        /// </summary>
        private bool IsDeadlockException(Exception ex)
        {
            var exception = ex;
            while (exception != null)
            {
                if (exception is DbUpdateDeadlockException)
                {
                    return true;
                }

                if (exception is SqlException sqlException)
                {
                    return sqlException.Number == 1205;
                }

                exception = exception.InnerException;
            }

            return false;
        }

        /// <summary>
        /// True if any exception in the InnerException chain is a DbUpdateConcurrencyException.
        /// </summary>
        private bool IsConcurrencyException(Exception ex)
        {
            var exception = ex;
            while (exception != null)
            {
                if (exception is DbUpdateConcurrencyException)
                {
                    return true;
                }

                exception = exception.InnerException;
            }

            return false;
        }
    }
}
