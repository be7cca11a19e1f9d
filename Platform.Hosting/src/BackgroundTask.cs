using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using System.Diagnostics.CodeAnalysis;

namespace Platform.Hosting
{
    /// <summary>
    /// The BackgroundTask.
    /// </summary>
    [Singleton(null)]
    [ServiceAlias<IBackgroundTask>]
    [GenerateService(PropertyAccessibility.Protected, "ServiceProvider")]
    [GenerateService<ILogger>(PropertyAccessibility.Protected, null, false)]
    [GenerateService<ILogger>("MyLogger", false)]
    [SuppressMessage("Roslynator", "RCS1055:Avoid empty initializer.", Justification = "<Pending>")]
    public abstract partial class BackgroundTask : IBackgroundTask
    {
        /// <summary>
        /// The Disposables.
        /// </summary>
        private List<object?> Disposables = new List<object?>();

        /// <summary>
        /// The Tasks.
        /// </summary>
        private List<Task> Tasks = new List<Task>();

        /// <summary>
        /// The AutoStart.
        /// </summary>
        bool IBackgroundTask.AutoStart => AutoStart;

        /// <summary>
        /// Gets a value indicating whether AutoStart.
        /// </summary>
        protected virtual bool AutoStart => true;

        /// <summary>
        /// Runs the work of the background task.
        /// </summary>
        protected abstract Task OnRunAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Adds the disposable.
        /// </summary>
        /// <typeparam name="T">The T.</typeparam>
        /// <param name="disposable">The disposable.</param>
        /// <returns>The T.</returns>
        protected T AddDisposable<T>(T disposable)
        {
            // Registered objects are disposed in OnCleanupAsync after the run ends, so anything
            // passed here must stay valid until then; null is accepted and skipped during cleanup.
            Disposables.Add(disposable);
            return disposable;
        }

        /// <summary>
        /// Replaces the disposable.
        /// </summary>
        /// <typeparam name="T">The T.</typeparam>
        /// <param name="currentDisposable">The currentDisposable.</param>
        /// <param name="newDisposable">The newDisposable.</param>
        public void ReplaceDisposable<T>(ref T? currentDisposable, T? newDisposable) where T : class, IDisposable
        {
            // The swap is atomic on the field, so concurrent callers each get a distinct previous
            // value to dispose; the Disposables list itself is not synchronized.
            T? initialDisposable = Interlocked.Exchange(ref currentDisposable, newDisposable);
            if (initialDisposable != null)
            {
                // The old instance is removed from the list before disposal so cleanup does not
                // dispose it a second time.
                Disposables.Remove(initialDisposable);
                initialDisposable.Dispose();
            }
            if (newDisposable != null)
            {
                // Null clears the slot without adding anything to the list.
                Disposables.Add(newDisposable);
            }
        }

        /// <summary>
        /// Replaces the async disposable.
        /// </summary>
        /// <typeparam name="T">The T.</typeparam>
        /// <param name="newDisposable">The newDisposable.</param>
        /// <param name="replaceDisposableCallback">The replaceDisposableCallback.</param>
        /// <returns>A task.</returns>
        public async Task ReplaceAsyncDisposable<T>(T? newDisposable, Func<T?, T?> replaceDisposableCallback) where T : class, IAsyncDisposable
        {
            // The callback performs the swap and returns the previous value, which lets the caller
            // decide how the field is exchanged.
            T? initialDisposable = replaceDisposableCallback(newDisposable);
            if (initialDisposable != null)
            {
                Disposables.Remove(initialDisposable);
                await initialDisposable.DisposeAsync();
            }
            if (newDisposable != null)
            {
                Disposables.Add(newDisposable);
            }
        }

        /// <summary>
        /// Replaces the disposable async.
        /// </summary>
        /// <typeparam name="T">The T.</typeparam>
        /// <param name="oldDisposable">The oldDisposable.</param>
        /// <param name="newDisposable">The newDisposable.</param>
        /// <returns>A Task.</returns>
        public async Task<T?> ReplaceDisposableAsync<T>(T? oldDisposable, T? newDisposable)
        {
            if (oldDisposable != null)
            {
                // Disposal failures are logged inside DisposeItemAsync rather than thrown, so
                // removal from the list always follows.
                await DisposeItemAsync(oldDisposable);
                Disposables.Remove(oldDisposable);
            }
            if (newDisposable != null)
            {
                Disposables.Add(newDisposable);
            }
            // Returning the new value lets callers assign the result back to their field in one
            // expression.
            return newDisposable;
        }

        /// <summary>
        /// Adds the task.
        /// </summary>
        /// <param name="task">The task.</param>
        /// <returns>A Task.</returns>
        protected Task AddTask(Task task)
        {
            // Tasks added here are awaited in OnCleanupAsync before disposables are released, so a
            // task that never completes blocks cleanup.
            Tasks.Add(task);
            return task;
        }

        /// <summary>
        /// Runs the work of the background task.
        /// </summary>
        protected virtual Task OnRunsAsync(CancellationToken cancellationToken)
        {
            return OnRunAsync(cancellationToken);
        }

        /// <summary>
        /// Runs the background task and cleans up afterwards.
        /// </summary>
        async Task IBackgroundTask.RunAsync(CancellationToken cancellationToken)
        {
            // Cleanup in the finally block runs whether the work completes, fails or is cancelled.
            try
            {
                MyLogger?.Information("Started background task");
                await OnRunsAsync(cancellationToken);
            }
            catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
            {
                // The filter means a failure after cancellation is rethrown without being logged
                // as an error; other failures are logged and rethrown.
                Logger?.Error(exception, "Background task failed");
                throw;
            }
            finally
            {
                MyLogger?.Debug("Cleanup background task");
                await OnCleanupAsync();
                MyLogger?.Information("Stopped background task");
            }
        }

        /// <summary>
        /// Waits for the added tasks and disposes the added disposables.
        /// </summary>
        protected virtual async Task OnCleanupAsync()
        {
            // WhenAll throws if any added task faulted; the disposal loop below still runs.
            try
            {
                if (Tasks.Any())
                {
                    await Task.WhenAll(Tasks);
                }
            }
            finally
            {
                // Items are disposed in the order they were added.
                foreach (object? disposable in Disposables)
                {
                    await DisposeItemAsync(disposable);
                }
                // Clearing keeps a later cleanup call from disposing the same items again.
                Disposables.Clear();
            }
        }

        /// <summary>
        /// Disposes the itemAsync.
        /// </summary>
        protected async Task DisposeItemAsync(object? disposable)
        {
            try
            {
                if (disposable is null)
                {
                    return;
                }
                // An object implementing both interfaces has DisposeAsync called and then Dispose.
                if (disposable is IAsyncDisposable asyncDisposable)
                {
                    await asyncDisposable.DisposeAsync();
                }
                if (disposable is IDisposable itemDisposable)
                {
                    itemDisposable.Dispose();
                }
            }
            catch (Exception exception)
            {
                // Failures are logged and swallowed so one bad item does not stop the remaining
                // items from being disposed.
                MyLogger?.Error(exception, $"Background task cleanup object failed {disposable}");
            }
        }
    }
}
