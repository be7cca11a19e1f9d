/*
 * Abstract base for long-running tasks that HostBackgroundTask resolves through IBackgroundTask
 * and starts when AutoStart is true. The constructor takes its service provider from the static
 * HostServiceProvider holder, so an instance can only be built after the host has published that
 * provider. The explicit RunAsync wraps the derived RunAsync with start, failure and stop logging.
 * It then always runs OnCleanupAsync, which first awaits the child tasks passed to AddTask and
 * then disposes the objects passed to AddDisposable.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting.Tasks
{
    [Singleton]
    [ServiceAlias(typeof(IBackgroundTask))]
    public abstract class BackgroundTask : Platform.Hosting.Tasks.IBackgroundTask
    {
        /// <summary>
        /// Uses a separate category, the type name plus a base-class suffix, so this base class's
        /// own messages can be told apart from those the derived class writes through Logger.
        /// </summary>
        private readonly ILogger? MyLogger;

        protected readonly ILogger? Logger;
        protected readonly IServiceProvider ServiceProvider;

        private List<object> Disposables = new List<object>();
        private List<Task> Tasks = new List<Task>();

        protected BackgroundTask()
        {
            // HostBackgroundTask.StartAsync sets this provider before it resolves any
            // IBackgroundTask, so tasks built from that path find it set.
            this.ServiceProvider = HostServiceProvider.GetHostServiceProvider() ?? throw new NullReferenceException("HostServiceProvider is not initialized");
            // Both loggers stay null when no ILoggerFactory is registered, which is why every log
            // call uses the null-conditional operator.
            this.Logger = this.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(this.GetType());
            this.MyLogger = this.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(this.GetType().FullName + " (Platform.Hosting.BackgroundTask)");
        }

        /// <summary>
        /// Exposes the protected AutoStart through the interface; HostBackgroundTask skips tasks
        /// where this is false.
        /// </summary>
        bool IBackgroundTask.AutoStart => this.AutoStart;

        protected virtual bool AutoStart => true;

        /// <summary>
        /// Returns its argument so a resource can be created and registered in one expression; null
        /// entries are skipped at cleanup.
        /// </summary>
        protected T AddDisposable<T>(T disposable)
            where T: class
        {
            this.Disposables.Add(disposable);

            return disposable;
        }

        /// <summary>
        /// Tracked tasks are awaited during cleanup, before any registered disposable is released.
        /// </summary>
        protected Task AddTask(Task task)
        {
            this.Tasks.Add(task);

            return task;
        }

        async Task IBackgroundTask.RunAsync(CancellationToken cancellationToken)
        {
            try
            {
                this.MyLogger?.Information("Started background task");

                await this.RunAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                this.MyLogger?.Error(exception, "Background task failed");

                // Rethrows after logging so the failure still reaches HostBackgroundTask's
                // Task.WhenAll.
                throw;
            }
            finally
            {
                this.MyLogger?.Debug("Cleanup background task");

                // Runs whether the work finished, failed or was cancelled.
                await this.OnCleanupAsync();

                this.MyLogger?.Information("Stopped background task");
            }
        }

        /// <summary>
        /// An override that does not call the base skips both awaiting child tasks and disposing
        /// registered objects.
        /// </summary>
        protected virtual async Task OnCleanupAsync()
        {
            if (this.Tasks.Any())
            {
                // Awaiting first keeps disposables alive while child tasks may still use them; if
                // a child task faults, the failure is logged and the disposables are still released.
                try
                {
                    await Task.WhenAll(this.Tasks);
                }
                catch (Exception exception)
                {
                    this.MyLogger?.Error(exception, "Background task child task failed");
                }
            }

            foreach (var disposable in this.Disposables)
            {
                try
                {
                    if (disposable == null)
                    {
                        continue;
                    }

                    // An object that implements both interfaces gets DisposeAsync and then
                    // Dispose.
                    if (disposable is IAsyncDisposable asyncDisposable)
                    {
                        await asyncDisposable.DisposeAsync();
                    }

                    if (disposable is IDisposable disposable2)
                    {
                        disposable2.Dispose();
                    }
                }
                catch (Exception exception)
                {
                    // Each object is disposed in its own try, so one failing dispose does not stop
                    // the rest.
                    this.MyLogger?.Error(exception, $"Background task cleanup object failed {disposable}");
                }
            }

            // Clearing the list means a later cleanup will not dispose the same objects again.
            this.Disposables.Clear();
        }

        protected abstract Task RunAsync(CancellationToken cancellationToken);
    }
}
