/*
 * Runs a hosted loop that collects items pushed through Enqueue and hands each collected batch to
 * a TServiceTask resolved from a fresh scope. Queue and RunEvent are shared between Enqueue
 * callers and the loop. Enqueue adds under a lock on Queue and sets RunEvent, and the loop waits
 * on RunEvent, then empties Queue under the same lock. The delay each batch returns sets how long
 * the next wait lasts, and null means waiting for the next Enqueue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Tasks;
using Platform.Services.Abstract;
using ServiceAliasAttribute = Platform.DependencyInjection.ServiceAliasAttribute;

namespace Platform.Services.Hosted
{
    [ServiceRegistration]
    [ServiceAlias(typeof(IHostedService))]
    public abstract class QueuedBackgroundService<TItem, TServiceTask> : BackgroundService where TServiceTask : IBackgroundQueueTask<TItem>
    {
        protected readonly ILogger        Logger;
        protected readonly IServiceProvider ServiceProvider;
        protected readonly IClockService  ClockService;

        protected readonly List<TItem>     Queue    = new List<TItem>();
        protected readonly AsyncAutoResetEvent RunEvent = new AsyncAutoResetEvent(false);

        public QueuedBackgroundService()
        {
            // Dependencies come from the static ServiceLocator, not constructor parameters; the
            // logger category is the concrete subclass type from GetType().
            ServiceProvider = ServiceLocator.Provider;

            ClockService = ServiceProvider.GetService<IClockService>();

            Logger = ServiceProvider.GetService<ILoggerFactory>().CreateLogger(GetType());
        }

        protected void Enqueue(TItem item)
        {
            lock (Queue)
            {
                Queue.Add(item);
                RunEvent.Set();
            }
        }

        protected void Enqueue(IEnumerable<TItem> items)
        {
            lock (Queue)
            {
                Queue.AddRange(items);
                RunEvent.Set();
            }
        }

        /// <summary>
        /// Waits for at most the given delay, then snapshots and clears Queue in one locked step,
        /// so each item goes into one batch; the batch is empty if the wait timed out with nothing
        /// queued.
        /// </summary>
        private async Task<IEnumerable<TItem>> GetItems(TimeSpan? delay, CancellationToken cancellationToken)
        {
            // A null delay fails this lifted comparison, so only negative values are clamped: a
            // returned -5 s becomes zero and the wait ends at once, while null becomes
            // Timeout.InfiniteTimeSpan below.
            if (delay < TimeSpan.Zero)
                delay = TimeSpan.Zero;

            delay = delay ?? Timeout.InfiniteTimeSpan;
            await RunEvent.WaitAsync(delay.Value, cancellationToken);

            lock (Queue)
            {
                var items = Queue.ToArray();
                Queue.Clear();
                return items;
            }
        }

        protected virtual async Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, IEnumerable<TItem> items, CancellationToken cancellationToken)
        {
            // Each batch gets its own scope, so the task's scoped dependencies are disposed once
            // its result has been awaited.
            using var scope    = ServiceProvider.CreateScope();
            var       taskType = scope.ServiceProvider.GetRequiredService<TServiceTask>();
            return await taskType.RunAsync(now, items, cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Sets RunEvent when the host stops, so a pending wait ends and the loop condition
                // is rechecked.
                cancellationToken.Register(RunEvent.Set);

                // Starting at zero runs the task immediately on the first pass, even with an empty
                // batch.
                var delay = (TimeSpan?)TimeSpan.Zero;

                // as long the cancellation token is not canceled we want to run the background services.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // observes the queue (periodically), until new items are pushed to the queue or cancellation is requested.
                    var items = await GetItems(delay, cancellationToken);

                    // gets the current time to assign it to the events causing "zero time jumps".
                    var now = ClockService.Now;

                    try
                    {
                        // Runs on the thread pool; the returned TimeSpan becomes the next wait.
                        var task = Task.Run(async () => await RunTaskAsync(now, items, cancellationToken));
                        delay = await task;
                    }
                    catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
                    {
                        // This catch applies only while not shutting down, and the loop then
                        // continues. A failure during shutdown reaches the outer catch and ends
                        // ExecuteAsync.
                        if (ex is AggregateException aggregateException)
                            ex = aggregateException.Unwrap();

                        Logger.LogError(ex, $"{nameof(QueuedBackgroundService<TItem, TServiceTask>)}() task failed.");

                        // After a failed batch, wait for the next enqueue before running again.
                        delay = null;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex is AggregateException aggregateException)
                    ex = aggregateException.Unwrap();

                Logger.LogError(ex, $"{nameof(QueuedBackgroundService<TItem, TServiceTask>)}() task failed.");
            }
        }
    }
}
