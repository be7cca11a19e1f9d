/*
 * Runs a module's lifecycle on a background loop: start it with backoff, run its work until a stop
 * or restart, clean up, then go round again. RunAsync creates the restart token source and restart
 * event, and Restart signals both under a lock. TaskRunner links that restart token with the
 * caller's token, so either one ends the current start or work phase. StartRunnerAsync waits while
 * the task is disabled or not ready, retries OnStartAsync after failures, and publishes the
 * started state that StopRunnerAsync clears. Subclasses override the On* hooks and register tasks
 * and disposables, which the default OnCleanupAsync awaits and disposes after each failed start
 * and each work phase.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Reactive.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Delays;
using Platform.Delays.Options;
using Platform.Delays.Services;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Tasks;
using Platform.Services;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Modules.Implementation
{
    [ServiceAlias(typeof(IModuleTask))]
    public abstract class ModuleTaskWithWorker : IModuleTaskWorker
    {
        private readonly ILogger? Logger;
        protected readonly LoggerContext LoggerContext;
        /// <summary>
        /// Used here only as a monitor lock object, through lock statements; its own wait handle is
        /// never touched.
        /// </summary>
        private readonly Mutex Mutex = new();
        /// <summary>
        /// Cancelled by Restart to end the current phase, then disposed and replaced after each
        /// loop pass so a later Restart cancels the new source.
        /// </summary>
        private CancellationTokenSource? RestartTokenSource;
        /// <summary>
        /// Auto-reset, so each Set releases a wait; it wakes the loop while the task is disabled or
        /// stopped.
        /// </summary>
        private AsyncAutoResetEvent? RestartRequestEvent;
        /// <summary>
        /// Emits true after each successful start and false after each stop.
        /// </summary>
        private Subject<bool> IsStartedSubject = new();
        /// <summary>
        /// Filled by AddDisposable and AddTask and drained by OnCleanupAsync.
        /// </summary>
        private List<object> Disposables = new();
        private List<Task> WorkerTasks = new();

        protected virtual string ServiceName => GetType().Name;
        protected virtual bool IsEnabled => true;
        protected IDelayAlgorithm StartDelay { get; set; }
        protected IDelayAlgorithm RetryDelay { get; set; }

        public AsyncManualResetEvent IsStarted { get; } = new AsyncManualResetEvent();
        public IObservable<bool> IsStartedObservable => IsStartedSubject.AsObservable();

        public ModuleTaskWithWorker(ILoggerFactory? loggerFactory = null, IRandomService? random = null)
        {
            // Missing dependencies come from the service locator; without a random service a new
            // RandomService is used.
            loggerFactory ??= ServiceLocator.Provider?.GetService<ILoggerFactory>();
            random ??= ServiceLocator.Provider?.GetService<IRandomService>() ?? new RandomService();
            Logger = loggerFactory?.CreateLogger<ModuleTaskWithWorker>();
            LoggerContext = new LoggerContext("ModuleTaskName", ServiceName);
            Logger?.Debug(LoggerContext, "Task Construction");
            // Separate settings instances let the not-ready delay and the failure retry delay back
            // off independently.
            StartDelay = new ExponentialBackoffDelayAlgorithm(random, new ExponentialBackoffDelaySettings());
            RetryDelay = new ExponentialBackoffDelayAlgorithm(random, new ExponentialBackoffDelaySettings());
        }

        protected virtual Task<bool> CanStartAsync(CancellationToken cancellationToken = default) => Task.FromResult(true);

        public Task RunAsync(CancellationToken cancellationToken)
        {
            // Restart before the first RunAsync does nothing, because these fields are still null
            // and Restart uses null-conditional calls.
            RestartTokenSource = new CancellationTokenSource();
            RestartRequestEvent = new AsyncAutoResetEvent();
            return Task.Run(() => TaskRunner(cancellationToken), cancellationToken);
        }

        public void Restart()
        {
            // The lock keeps Restart from cancelling a source that TaskRunner is disposing and
            // replacing.
            lock (Mutex)
            {
                RestartTokenSource?.Cancel();
                RestartRequestEvent?.Set();
            }
        }

        private async Task TaskRunner(CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    // The linked token is cancelled by either a host stop or a Restart, so one
                    // token ends start, work and delays alike.
                    using (var stopOrRestartTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, RestartTokenSource.Token))
                    {
                        var stopOrRestartToken = stopOrRestartTokenSource.Token;
                        if (await StartRunnerAsync(stopOrRestartToken)) await WorkRunnerAsync(stopOrRestartToken);
                    }

                    // The stop hook runs only when the host token, not a restart request, ended
                    // the phase.
                    if (cancellationToken.IsCancellationRequested && !RestartTokenSource.IsCancellationRequested)
                    {
                        await StopRunnerAsync();
                        await RestartRequestEvent.WaitAsync(cancellationToken);
                    }

                    // A fresh source gives the next pass an uncancelled token; a restart therefore
                    // loops straight back into StartRunnerAsync.
                    lock (Mutex)
                    {
                        RestartTokenSource.Dispose();
                        RestartTokenSource = new CancellationTokenSource();
                    }
                }
                catch (Exception exception)
                {
                    // If the host asked to stop, the exception propagates out of the task; any
                    // other failure is logged and ends the loop.
                    cancellationToken.ThrowIfCancellationRequested();
                    Logger?.Error(LoggerContext, exception, "Unexpected TaskRunner Failure");
                    break;
                }
            }
        }

        private async Task<bool> StartRunnerAsync(CancellationToken stopOrRestartToken)
        {
            // These flags make each state log once until the state changes; for example, three
            // not-ready checks in a row log "Task Delayed" once.
            var writeStartingHasStarted = false;
            var writeDisabledHasStarted = false;
            string? lastWriteFailedException = null;

            // Both backoffs are reset so every new start sequence begins with the shortest delays.
            StartDelay.Start();
            RetryDelay.Start();
            while (true)
            {
                try
                {
                    stopOrRestartToken.ThrowIfCancellationRequested();
                    if (!IsEnabled)
                    {
                        if (!writeDisabledHasStarted)
                        {
                            Logger?.Information(LoggerContext, "Task Disabled");
                            writeDisabledHasStarted = true;
                            writeStartingHasStarted = false;
                            lastWriteFailedException = null;
                            StartDelay.Start();
                        }

                        // While disabled the loop sleeps until a restart event instead of polling,
                        // then rechecks IsEnabled.
                        await RestartRequestEvent.WaitAsync(stopOrRestartToken);
                        continue;
                    }

                    writeDisabledHasStarted = false;
                    if (!await CanStartAsync(stopOrRestartToken))
                    {
                        if (!writeStartingHasStarted)
                        {
                            Logger?.Information(LoggerContext, "Task Delayed");
                            writeStartingHasStarted = true;
                            lastWriteFailedException = null;
                            StartDelay.Start();
                        }

                        // Each further not-ready check waits longer, as set by StartDelay.
                        await Task.Delay(StartDelay.GetDelay(), stopOrRestartToken);
                        continue;
                    }

                    writeStartingHasStarted = false;
                    // Retries after a logged failure skip the "Task Starting" message.
                    if (string.IsNullOrEmpty(lastWriteFailedException))
                    {
                        Logger?.Debug(LoggerContext, "Task Starting");
                    }

                    await OnStartAsync(stopOrRestartToken);
                    lastWriteFailedException = null;
                    IsStarted.Set();
                    IsStartedSubject.OnNext(true);
                    Logger?.Information(LoggerContext, "Task Started");
                    return true;
                }
                catch (Exception exception)
                {
                    // Releases whatever OnStartAsync registered before it failed, including when
                    // the failure is a cancellation.
                    await CleanupAsync();

                    if (stopOrRestartToken.IsCancellationRequested)
                    {
                        return false;
                    }
                    else if (lastWriteFailedException != exception.Message + exception.StackTrace)
                    {
                        // A failure is identified by its message plus stack trace, so an identical
                        // repeat stays quiet and a different error is logged again.
                        Logger?.Error(LoggerContext, exception, "Task Start Failed");
                        lastWriteFailedException = exception.Message + exception.StackTrace;
                    }
                    // If cancelled during this delay, the attempt ends as stopped or restarted.
                    try
                    {
                        await Task.Delay(RetryDelay.GetDelay(), stopOrRestartToken);
                    }
                    catch (OperationCanceledException) when (stopOrRestartToken.IsCancellationRequested)
                    {
                        return false;
                    }
                }
            }
        }

        private async Task<bool> WorkRunnerAsync(CancellationToken stopOrRestartToken)
        {
            try
            {
                await OnWorkAsync(stopOrRestartToken);
                await CleanupAsync();

                return true;
            }
            catch (Exception exception)
            {
                // Exceptions caused by stop or restart cancellation are expected and not logged.
                if (!stopOrRestartToken.IsCancellationRequested)
                {
                    Logger?.Error(LoggerContext, exception, "Task Run Failed");
                }

                // Cleanup runs on both the success and the failure path, so workers are awaited
                // and resources disposed before the next start.
                await CleanupAsync();
                return false;
            }
        }

        private async Task StopRunnerAsync()
        {
            try
            {
                Logger?.Debug(LoggerContext, "Task Stopping ...");
                await OnStopAsync();
            }
            catch(Exception exception)
            {
                // A failing stop hook is only logged, and the started state is still reset.
                Logger?.Warning(LoggerContext, exception, "Task Stop Failed");
            }

            IsStarted.Reset();
            IsStartedSubject.OnNext(false);
            Logger?.Information(LoggerContext, "Task Stopped");
        }

        /// <summary>
        /// Never throws: cancellations are ignored silently and other errors logged, so callers
        /// always carry on.
        /// </summary>
        private async Task CleanupAsync()
        {
            try
            {
                await OnCleanupAsync();
            }
            catch (OperationCanceledException)
            {
            }
            catch(Exception exception)
            {
                Logger?.Warning(LoggerContext, exception, "Task Cleanup Failed");
            }
        }

        protected virtual Task OnStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
        protected virtual async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            // Asynchronous continuations keep the rest of the loop from running inline inside the
            // Cancel call, such as within Restart's lock.
            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            using var registration = cancellationToken.Register(() => tcs.TrySetCanceled());

            // Ends only with a cancellation exception once the token fires, which WorkRunnerAsync
            // treats as a quiet stop.
            await tcs.Task;
        }
        protected virtual Task OnStopAsync() => Task.CompletedTask;
        protected virtual async Task OnCleanupAsync()
        {
            try
            {
                // Workers are awaited before any disposal so they cannot use resources that are
                // already disposed.
                await Task.WhenAll(WorkerTasks.Where(t => t != null));
            }
            finally
            {
                // Clearing in finally keeps finished or faulted tasks from being awaited again at
                // the next cleanup.
                WorkerTasks.Clear();
            }

            foreach (var entry in Disposables.Where(y => y != null))
            {
                try
                {
                    // An object that implements both interfaces gets both Dispose and
                    // DisposeAsync.
                    if (entry is IDisposable disposable)
                    {
                        disposable.Dispose();
                    }

                    if (entry is IAsyncDisposable asyncDisposable)
                    {
                        await asyncDisposable.DisposeAsync();
                    }
                }
                catch (Exception exception)
                {
                    Logger.Error(LoggerContext, exception, $"Failed to cleanup object {entry}");
                }
            }

            // The list starts empty for the next start attempt.
            Disposables.Clear();
        }

        /// <summary>
        /// Returns its argument so a resource can be created and registered in one expression; null
        /// entries are skipped at cleanup.
        /// </summary>
        protected T AddDisposable<T>(T disposable)
        {
            Disposables.Add(disposable);
            return disposable;
        }

        protected void AddTask(Task task)
        {
            // Added tasks are awaited at the next cleanup, which ends every work phase.
            WorkerTasks.Add(task);
        }
    }
}
