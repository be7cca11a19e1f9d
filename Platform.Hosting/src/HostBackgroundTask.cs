using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Platform.DependencyInjection;
using Platform.Logging;

namespace Platform.Hosting
{
    /// <summary>
    /// The HostBackgroundTask.
    /// </summary>
    [GenerateService<ILogger>("MyLogger", false)]
    [GenerateService<ILogger>(PropertyAccessibility.Protected, null, false)]
    [GenerateService<IOptions<PlatformOptions>>(null, false)]
    [GenerateService<ILoggerFlush>(null, false)]
    [GenerateService<IHostExit>(null, false)]
    public partial class HostBackgroundTask : IHostedService
    {
        /// <summary>
        /// Gets the CancellationTokenSource.
        /// </summary>
        private CancellationTokenSource? CancellationTokenSource;

        /// <summary>
        /// Gets the MainTask.
        /// </summary>
        private Task? MainTask;

        /// <summary>
        /// Triggered when the application host is ready to start the service.
        /// </summary>
        /// <param name="cancellationToken">Indicates that the start process has been aborted.</param>
        public virtual async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                CancellationTokenSource = new CancellationTokenSource();
                // Task.Run returns at once, so host start-up is not held up by the background
                // work; the token is cancelled from StopAsync.
                MainTask = Task.Run(() => ExecuteAsync(CancellationTokenSource.Token));
            }
            catch (Exception exception)
            {
                MyLogger.Error(exception, "Host background service Start Failed");
                throw;
            }
        }

        /// <summary>
        /// Triggered when the application host is performing a graceful shutdown.
        /// </summary>
        /// <param name="cancellationToken">
        /// Indicates that the shutdown process should no longer be graceful.
        /// </param>
        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                if (MainTask == null)
                {
                    MyLogger.Debug("Host background service Stop requested while not started");
                    return;
                }
                MyLogger.Debug("Host background service Stop requested");
                // Cancelling first lets ExecuteAsync observe the token, so the wait below can
                // finish.
                CancellationTokenSource?.Cancel();
                MyLogger.Debug("Host background service Waiting for all tasks to complete");
                // The stop token passed by the host is not used, so this waits for the work
                // however long it takes.
                await MainTask;
                // Disposed only after the main task has finished, so the token is never used after
                // disposal; cleared so a second stop (the platform exit stops the host again) does
                // not cancel a disposed source.
                CancellationTokenSource?.Dispose();
                CancellationTokenSource = null;
            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so a failing stop does not interrupt
                // shutdown of other hosted services.
                MyLogger.Error(exception, "Host background service Stop Failed");
            }
        }

        /// <summary>
        /// Executes the async.
        /// </summary>
        /// <param name="cancellationToken">The cancellationToken.</param>
        /// <returns>A Task.</returns>
        protected async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            try
            {
                MyLogger.Debug("Host background service run Tasks");
                await ServiceProvider.RunBackgroundTasksAsync(cancellationToken);
                MyLogger.Debug("Host background service finished");
                // CancellationToken.None is used so the flush still runs even when shutdown is in
                // progress.
                await LoggerFlush.FlushAsync(CancellationToken.None);
                if (PlatformOptions.Value.ExitWhenBackgroundTasksComplete is true)
                {
                    HostExit.Exit();
                }
            }
            catch (OperationCanceledException)
            {
                MyLogger.Debug("Host background service stopped");
                await LoggerFlush.FlushAsync(CancellationToken.None);
                // Cancellation from StopAsync means the host is already stopping, so exit is only
                // requested when the cancellation came from elsewhere.
                if (!cancellationToken.IsCancellationRequested)
                {
                    if (PlatformOptions.Value.ExitWhenBackgroundTasksComplete is true)
                    {
                        HostExit.Exit();
                    }
                }
            }
            catch (Exception exception)
            {
                MyLogger.Warning(exception, "Host background service failed");
                await LoggerFlush.FlushAsync(CancellationToken.None);
                // A failure raised while stopping is logged only; the process is ended with code
                // -2 only for failures outside shutdown.
                if (!cancellationToken.IsCancellationRequested)
                {
                    if (PlatformOptions.Value.ExitWhenBackgroundTaskFailed is true)
                    {
                        HostExit.Fail(ExitCodes.UnhandledException, exception);
                    }
                }
            }
        }
    }
}
