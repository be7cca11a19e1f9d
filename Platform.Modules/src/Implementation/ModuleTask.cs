/*
 * Base for long-running module tasks. RunAsync calls the OnStartAsync hook and then holds until
 * the token is cancelled; if the start fails, it retries after ErrorRetryPeriod. Once cancelled,
 * OnCleanupAsync disposes the objects that subclasses registered through AddDisposable. Logging
 * goes through an optional logger tagged with the task's service name, and a missing logger
 * factory just turns logging off.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Services;
using Platform.Tasks;

namespace Platform.Modules.Implementation
{

    // ---------------------------------------------------------------------

    [ServiceAlias(typeof(IModuleTask))]
    public abstract class ModuleTask : IModuleTask
    {

        // *** Attributes ***

        private List<object>            Disposables = new List<object>();

        private ILogger                 Logger;

        protected readonly LoggerContext LoggerContext;

        // *** Construction ***

        public ModuleTask(ILoggerFactory loggerFactory = null)
        {
            // Falls back to the global service provider when no factory is passed; if neither
            // exists, Logger stays null and each log call below is skipped through the ?.
            // operator.
            loggerFactory    = loggerFactory ?? ServiceLocator.Provider?.GetService<ILoggerFactory>();
            Logger           = loggerFactory?.CreateLogger<ModuleTaskWithWorker>();
            LoggerContext    = new LoggerContext("ModuleTaskName", ServiceName);

            Logger?.Debug(LoggerContext, "Task Construction");
        }

        // *** IModuleTask Properties ***

        protected virtual TimeSpan ErrorRetryPeriod => TimeSpan.FromSeconds(10.0);

        protected virtual string ServiceName => GetType().Name;

        // *** IModuleTask Methods ***

        public async Task RunAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // Completed by the cancellation registration below, so after a successful
                    // start, awaiting it parks the task until shutdown; continuations run
                    // asynchronously so they do not execute inside the cancellation callback.
                    var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
                    using (cancellationToken.Register(() => tcs.TrySetComplete()))
                    {
                        await OnStartAsync(cancellationToken);
                        await tcs.Task;
                    }

                    break;
                }
                catch (OperationCanceledException) { break; }
                catch (Exception exception)
                {
                    // Any other start failure is logged, and the start is retried after
                    // ErrorRetryPeriod (10 s by default).
                    Logger?.Error(LoggerContext, exception, "Failed to start Task");
                }

                try
                {
                    await Task.Delay(ErrorRetryPeriod, cancellationToken);
                }
                catch (OperationCanceledException) { break; }
            }

            try
            {
                // Cleanup runs however the loop ended, and a failure there is logged rather than
                // thrown, so RunAsync still completes normally.
                await OnCleanupAsync();
            }
            catch (Exception exception)
            {
                Logger?.Error(LoggerContext, exception, "Failed to cleanup Task");
            }
        }

        // *** Methods ***

        protected virtual Task OnStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

        protected virtual async Task OnCleanupAsync()
        {
            // Null entries are skipped, and each object is disposed through whichever of
            // IDisposable and IAsyncDisposable it implements; a failure on one is logged so the
            // rest are still disposed.
            foreach (var disposable in Disposables.Where(y => y != null))
            {
                try
                {
                    if (disposable is IDisposable dispose) dispose.Dispose();
                    if (disposable is IAsyncDisposable asyncDispose) await asyncDispose.DisposeAsync();
                }
                catch (Exception exception)
                {
                    Logger?.Error(LoggerContext, exception, $"Failed to cleanup object {disposable}");
                }
            }

            // Emptied so that a later cleanup does not dispose the same objects again.
            Disposables.Clear();
        }

        /// <summary>
        /// Returns its argument so registration can be written inline, e.g. var timer =
        /// AddDisposable(new Timer(...)); entries are disposed in the order they were added.
        /// </summary>
        protected T AddDisposable<T>(T disposable)
        {
            Disposables.Add(disposable);
            return disposable;
        }

    }

}
