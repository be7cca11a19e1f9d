/*
 * Runs the host's startup and shutdown sequence as an IHostedService. On start it can first take a
 * machine-wide named mutex so that only one instance runs, then runs the initializers in
 * dependency order, then launches the auto-start background tasks on the thread pool. The mutex is
 * owned by a dedicated thread that holds it until stop cancels it, because a mutex must be
 * released by the thread that acquired it. StopAsync cancels the main task, waits for it and then
 * releases the mutex.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting
{
    public class HostBackgroundService : IHostedService
    {
        private readonly IServiceProvider ServiceProvider;
        private readonly ILogger Logger;
        private readonly IHostExit HostExit;
        private readonly ILoggerFlush LoggerFlush;
        private readonly IConfiguration Configuration;
        /// <summary>
        /// Created only after startup succeeds and cancelled by StopAsync. It is separate from the
        /// start token, so cancelling startup does not reach the running tasks.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource;
        private Task MainTask;

        /// <summary>
        /// These stay null when App:SingleInstance is disabled, which is why
        /// StopSingleInstanceAsync uses null-conditional calls.
        /// </summary>
        private Thread Thread;
        private CancellationTokenSource MutexCancellationTokenSource;
        private TaskCompletionSource MutexTaskCompletionSource;

        public HostBackgroundService( IServiceProvider provider)
        {
            ServiceProvider = provider;
            Logger = ServiceProvider.GetRequiredService<ILogger<HostBackgroundService>>();
            HostExit = ServiceProvider.GetRequiredService<IHostExit>();
            LoggerFlush = ServiceProvider.GetRequiredService<ILoggerFlush>();
            Configuration = ServiceProvider.GetRequiredService<IConfiguration>();
        }

        public async Task StartAsync( CancellationToken cancellationToken)
        {
            try
            {
                // Set first so that initializers and tasks resolving through the locator see this
                // provider.
                CallStackServiceLocator.ServiceProvider = ServiceProvider;

                Logger.Debug("Host background service Start requested");

                // The instance gate comes before the initializers, so a second instance waits,
                // times out or fails here before any initializer runs.
                await StartSingleInstanceAsync(cancellationToken);

                Logger.Debug("Host background service run Initializers");

                await RunInitializersAsync(cancellationToken);

                CancellationTokenSource = new CancellationTokenSource();

                // Not awaited: StartAsync returns once the tasks are launched, and StopAsync
                // awaits MainTask later.
                MainTask = Task.Run(() => ExecuteAsync(CancellationTokenSource.Token));
            }
            catch(Exception exception)
            {
                Logger.Error(exception, "Host background service Start Failed");

                throw;
            }
        }

        public async Task StopAsync( CancellationToken cancellationToken)
        {
            try
            {
                Logger.Debug("Host background service Stop requested");

                CancellationTokenSource.Cancel();

                Logger.Debug("Host background service Waiting for all tasks to complete");

                // Exceptions from here are logged rather than rethrown, so the single-instance
                // release below still runs.
                await MainTask;

                CancellationTokenSource.Dispose();
            }
            catch (Exception exception)
            {
                Logger.Error(exception, "Host background service Stop Failed");
            }

            Logger.Debug("Host background service request stop single instance");

            await StopSingleInstanceAsync();
        }

        protected async Task ExecuteAsync( CancellationToken cancellationToken)
        {
            try
            {
                try
                {
                    Logger.Debug("Host background service run Tasks");

                    await RunBackgroundTasksAsync(cancellationToken);

                    Logger.Debug("Host background service finished");

                    // Keeps MainTask pending after all tasks finish, so it completes only when
                    // StopAsync cancels; that cancellation arrives as the
                    // OperationCanceledException caught below.
                    await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    Logger.Debug("Host background service stopped");
                }
                catch (Exception exception)
                {
                    Logger.Warning(exception, "Host background service failed");

                    // Any other failure of a background task ends the whole host with an error
                    // exit code.
                    HostExit.Fail(ExitCodes.UnhandledException);
                }
            }
            finally
            {
                // Flushes logs on every exit path, including cancellation and failure.
                await LoggerFlush.FlushAsync();
            }
        }

        private async Task RunInitializersAsync( CancellationToken cancellationToken)
        {
            using var scope = CallStackServiceLocator.CreateScope();

            // Order sets only the preference among initializers that are ready to run.
            var todo = scope.ServiceProvider.GetServices<IInitializeTask>().OrderBy(i=>i.Order).ToList();
            var done = new List<string>();

            while(todo.Count>0)
            {
                // Picks the lowest-Order initializer whose dependencies have all run. For example,
                // with A (Order 1, depends on "B") and B (Order 2, no dependencies), B runs first,
                // then A. A cycle or an unknown dependency leaves no candidate.
                var initializer = todo.FirstOrDefault(i=>i.Dependencies==null || i.Dependencies.All(d=>done.Contains(d)));

                if (initializer==null)
                {
                    throw new Exception("Initializer Dependencies cannot be fulfilled");
                }

                await Task.Run(()=>initializer.RunAsync(cancellationToken));

                todo.Remove(initializer);
                // Dependencies match this key, which is Name or the type name when Name is null.
                done.Add(initializer.Name ?? initializer.GetType().Name);
            }

            CallStackServiceLocator.ServiceScope = null;
        }

        private async Task RunBackgroundTasksAsync( CancellationToken cancellationToken)
        {
            // Starts only AutoStart tasks, each on the thread pool, and completes when all have
            // finished; a failure in any one surfaces in ExecuteAsync.
            await Task.WhenAll(ServiceProvider.GetServices<IBackgroundTask>().Where(s=>s.AutoStart).ToList().Select(t=>Task.Run(()=>t.RunAsync(cancellationToken))).ToList());
        }

        private async Task StartSingleInstanceAsync( CancellationToken cancellationToken)
        {
            var enabled = Configuration.GetValue("App:SingleInstance","No");

            if (string.IsNullOrEmpty(enabled) || enabled.IsLike("no"))
            {
                return;
            }

            var name = Configuration.GetValue("App:ApplicationName","SingleInstanceMonitor");
            // "true" means a zero wait; any other value goes through ToTimeSpan, with zero as its
            // fallback.
            var duration = enabled.IsLike("true") ?  TimeSpan.FromSeconds(0) : enabled.ToTimeSpan(TimeSpan.FromSeconds(0));

            MutexCancellationTokenSource = new CancellationTokenSource();
            // Asynchronous continuations keep StartAsync from resuming on the monitor thread
            // inside TrySetResult.
            MutexTaskCompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            // Start cancellation aborts the mutex wait only while StartAsync is waiting here; the
            // registration is disposed afterwards.
            using var _ = cancellationToken.Register(() => MutexCancellationTokenSource.Cancel());

            // A dedicated thread is used because mutex ownership is tied to the acquiring thread,
            // and the release must happen on that same thread.
            Thread = new Thread(() => RunSingleInstance(name,duration,MutexCancellationTokenSource.Token));

            Thread.Name = "Single Instance Monitor";

            Thread.Start();

            await MutexTaskCompletionSource.Task;
        }

        private Task StopSingleInstanceAsync( CancellationToken cancellationToken = default)
        {
            try
            {
                MutexCancellationTokenSource?.Cancel();
                // Cancelling wakes the waiter in RunSingleInstance, which releases the mutex; the
                // join waits up to 20 seconds and any exception is ignored.
                Thread?.Join(20000);
            }
            catch(Exception)
            {

            }

            return Task.CompletedTask;
        }

        private void RunSingleInstance(string name, TimeSpan duration, CancellationToken cancellationToken)
        {
            try
            {
                Logger.Debug("Host Background Service Single Instance Started");

                using var waiter = new ManualResetEvent(false);
                // Lets StopSingleInstanceAsync wake the thread that holds the mutex.
                using var cancellation = cancellationToken.Register(()=>waiter.Set());

                using var mutex = TakeSingleInstance(name,duration,cancellationToken);

                Logger.Debug("Host Background Service Single Instance Taken");
                
                // Unblocks StartSingleInstanceAsync; the two catches below turn cancellation or
                // failure into a cancelled or faulted start.
                MutexTaskCompletionSource.TrySetResult();

                // Holds the mutex until cancellation, then releases it for the next instance
                // before it is disposed.
                waiter.WaitOne();

                mutex.ReleaseMutex();
                Logger.Debug("Host Background Service Single Instance Released");
            }
            catch (OperationCanceledException)
            {
                Logger.Debug("Host Background Service Single Instance Cancelled");
                MutexTaskCompletionSource.TrySetCanceled();
            }
            catch (Exception exception)
            {
                Logger.Warning(exception, "Host Background Service Single Instance Failed");
                MutexTaskCompletionSource.TrySetException(exception);
            }
        }

        private Mutex TakeSingleInstance(string name, TimeSpan duration, CancellationToken cancellationToken)
        {
            // A zero duration cancels at construction, so the timeout handle is set at once and a
            // mutex held by another process gives a TimeoutException.
            using var durationSource = new CancellationTokenSource(duration);
            using var timeout = new ManualResetEvent(false);
            using var cancellation = new ManualResetEvent(false);
            using var _ = cancellationToken.Register(()=>cancellation.Set());
            using var __ = durationSource.Token.Register(()=>timeout.Set());

            while(true)
            {
                try
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    Logger.Trace("Create Single Instance Mutex");

                    // The Global prefix makes the name visible across sessions on the machine.
                    var mutex = new Mutex(false,$@"Global\{name}",out var created);

                    try
                    {
                        if (created)
                        {
                            Logger.Trace("Set Single Instance Access Rights");
                            var security = new MutexSecurity();
                            // Grants full control to the World SID so that processes under other
                            // accounts can open the mutex.
                            security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
                            mutex.SetAccessControl(security);
                        }

                        Logger.Trace("Wait for Single Instance Mutex");

                        // Tries the mutex without waiting, so a free mutex is taken even when the
                        // timeout is already signalled.
                        if (mutex.WaitOne(TimeSpan.Zero))
                        {
                            Logger.Trace("Single Instance Wait Mutex available");
                            return mutex;
                        }

                        // An immediately available mutex is taken first. Otherwise array order decides
                        // the result index: cancellation wins over timeout, timeout over acquisition,
                        // when several are signalled.
                        switch (WaitHandle.WaitAny(new WaitHandle[] { cancellation, timeout, mutex }))
                        {
                            case 0:
                                Logger.Trace("Single Instance Wait Mutex cancellation");
                                throw new OperationCanceledException(cancellationToken);

                            case 1:
                                Logger.Trace("Single Instance Wait Mutex timeout");
                                throw new TimeoutException();

                            case 2:
                                Logger.Trace("Single Instance Wait Mutex available");
                                return mutex;
                        }
                    }
                    catch (AbandonedMutexException)
                    {
                        Logger.Trace("Single Instance Mutex Abandoned");
                        // Retries with a new handle after a short pause.
                        Thread.Sleep(100);
                    }
                    catch (Exception exception)
                    {
                        Logger.Error(exception,"Single Instance Mutex Error");                       
                        // Also covers the cancellation and timeout thrown above: the handle is
                        // disposed before the exception reaches RunSingleInstance.
                        mutex.Dispose();
                        mutex = null;

                        throw;
                    }
                }
                catch (UnauthorizedAccessException)
                {
                    Logger.Trace("Single Instance Mutex Unautherized");
                    // Access-denied on open is retried every 100 ms until the duration has
                    // elapsed.
                    if (durationSource.IsCancellationRequested)
                    {
                        throw new TimeoutException();
                    }
                    Thread.Sleep(100);
                }
            }
        }
    }
}
