/*
 * Runs named background tasks and, when the runner's own loop is cancelled, signals them all to
 * stop and waits for those still running. Start launches each task on the thread pool, records it
 * in a lock-guarded list and removes it when it finishes. Each run gets one token linked from the
 * shutdown signal, the caller's token and an optional timeout, and failures are logged rather than
 * rethrown.
 */
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

// ReSharper disable InconsistentlySynchronizedField
namespace Platform.Hosting.Tasks
{
    [ServiceAlias<IBackgroundTaskRunner>]
    internal class BackgroundTaskRunner : BackgroundTask, IBackgroundTaskRunner
    {
        private readonly List<Task> Tasks = new List<Task>();
        private readonly CancellationTokenSource ApplicationExitToken = new CancellationTokenSource();
        private int TaskCount;

        protected override async Task OnRunAsync(CancellationToken cancellationToken)
        {
            try
            {
                // The runner idles until it is cancelled itself; that cancellation is the normal
                // exit and is swallowed.
                await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
            }
            catch (OperationCanceledException)
            {
            }
            // Cancels the shutdown token that is linked into every running task's token.
            ApplicationExitToken.Cancel();
            // Tasks that finish within this second have already removed themselves before the
            // snapshot is taken.
            await Task.Delay(TimeSpan.FromSeconds(1));
            Task[] allTasks;
            lock (Tasks)
            {
                allTasks = Tasks.ToArray();
            }
            await Task.WhenAll(allTasks);
        }

        /// <summary>
        /// Returns an already completed task; the started work itself is not awaited.
        /// </summary>
        public Task StartAsync(string name, Func<CancellationToken, Task> method, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            Start(name, method, timeout, cancellationToken);
            return Task.CompletedTask;
        }

        public void Start(string name, Func<CancellationToken, Task> method, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            Task task;
            // List is not thread-safe, so adding, removing and snapshotting all take this lock.
            lock (Tasks)
            {
                task = Task.Run(() => ExecuteAsync(method, name, timeout, cancellationToken));
                Tasks.Add(task);
            }
            task.ContinueWith(_ =>
            {
                lock (Tasks)
                {
                    Tasks.Remove(task);
                }
            });
        }

        private async Task ExecuteAsync(Func<CancellationToken, Task> task, string? name = null, TimeSpan? timeout = null, CancellationToken cancellationToken = default)
        {
            // Interlocked gives each run a unique sequence number for log messages across threads.
            var count = Interlocked.Increment(ref TaskCount);
            try
            {
                if (name == null)
                {
                    name = "anonymous";
                }
                // An infinite timeout creates a source that never fires, so its token is linked
                // only when a real timeout is given.
                using var timeoutSource = new CancellationTokenSource(timeout ??= Timeout.InfiniteTimeSpan);
                var tokens = new List<CancellationToken>{ApplicationExitToken.Token, cancellationToken};
                if (timeout != Timeout.InfiniteTimeSpan)
                {
                    tokens.Add(timeoutSource.Token);
                }
                using var linkedToken = CancellationTokenSource.CreateLinkedTokenSource(tokens.ToArray());
                Logger.Debug($"Running Task {name} number {count}");
                await task(linkedToken.Token);
                Logger.Trace($"Completed Task {name} number {count}");
            }
            catch (Exception exception)
            {
                // Every exception, including cancellation, is logged and swallowed, so the stored
                // task completes normally and the WhenAll at shutdown does not fault.
                Logger.Error(exception, $"Failed Task {name} number {count}");
            }
        }
    }
}
