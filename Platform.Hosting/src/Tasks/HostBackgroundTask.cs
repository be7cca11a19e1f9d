/*
 * Hosted service that brings up the host's initializers and background tasks. StartAsync publishes
 * the root provider to HostServiceProvider and runs every IInitializeTask one at a time in
 * dependency order inside a scope. It then starts ExecuteAsync on the thread pool without waiting
 * for it. ExecuteAsync runs all auto-start IBackgroundTask services at once and then waits for
 * cancellation. StopAsync cancels that wait and awaits the main task. A background task failure
 * other than cancellation makes the host exit through IHostExit, and logs are flushed whenever
 * ExecuteAsync ends.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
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
    public class HostBackgroundTask : IHostedService
    {
        protected readonly IServiceProvider ServiceProvider;
        protected readonly ILogger Logger;
        private readonly IHostExit HostExit;
        private readonly ILoggerFlush LoggerFlush;
        /// <summary>
        /// Created only after initializers succeed; stays null if StartAsync fails.
        /// </summary>
        private CancellationTokenSource? CancellationTokenSource;
        private Task? MainTask;

        public HostBackgroundTask(IServiceProvider provider)
        {
            this.ServiceProvider = provider;
            this.Logger = this.ServiceProvider.GetRequiredService<ILogger<HostBackgroundTask>>();
            this.HostExit = this.ServiceProvider.GetRequiredService<IHostExit>();
            this.LoggerFlush = this.ServiceProvider.GetRequiredService<ILoggerFlush>();
        }

        public virtual async Task StartAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Must precede resolving background tasks, because the BackgroundTask constructor
                // reads this provider.
                HostServiceProvider.SetHostServiceProvider(this.ServiceProvider);

                this.Logger.Debug("Host background service run Initializers");

                await this.RunInitializersAsync(cancellationToken);

                // Independent of the start token, so only StopAsync cancels the running tasks.
                this.CancellationTokenSource = new CancellationTokenSource();

                // Task.Run lets StartAsync return while background tasks keep running; MainTask is
                // kept for StopAsync.
                this.MainTask = Task.Run(() => this.ExecuteAsync(this.CancellationTokenSource.Token));
            }
            catch (Exception exception)
            {
                this.Logger.Error(exception, "Host background service Start Failed");

                throw;
            }
        }

        public virtual async Task StopAsync(CancellationToken cancellationToken)
        {
            try
            {
                // MainTask is null when initializers threw, so stopping then only logs.
                if (MainTask == null)
                {
                    this.Logger.Debug("Host background service Stop requested while not started");
                }
                else
                {
                    this.Logger.Debug("Host background service Stop requested");
                    
                    this.CancellationTokenSource?.Cancel();

                    this.Logger.Debug("Host background service Waiting for all tasks to complete");

                    // Waits for every background task to finish its cleanup after the cancellation
                    // above.
                    await MainTask;

                    this.CancellationTokenSource?.Dispose();
                }
            }
            catch (Exception exception)
            {
                // Errors are logged and not rethrown, so stopping never throws from here.
                this.Logger.Error(exception, "Host background service Stop Failed");
            }
        }

        protected async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            try
            {
                this.Logger.Debug("Host background service run Tasks");

                await this.RunBackgroundTasksAsync(cancellationToken);

                this.Logger.Debug("Host background service finished");

                // After all tasks complete normally, this keeps ExecuteAsync alive until StopAsync
                // cancels; the cancellation then ends in the catch below as a normal stop.
                await Task.Delay(System.Threading.Timeout.InfiniteTimeSpan, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // Any OperationCanceledException is treated as a stop, including one from a task
                // that cancelled itself.
                this.Logger.Debug("Host background service stopped");
            }
            catch (Exception exception)
            {
                this.Logger.Warning(exception, "Host background service failed");
                // Any other exception from a background task asks the host to exit with -2.
                this.HostExit.Fail(-2);
            }
            finally
            {
                // Flushing in finally makes sure the stop or failure messages above are written
                // out.
                await this.LoggerFlush.FlushAsync();
            }
        }

        private async Task RunInitializersAsync(CancellationToken cancellationToken)
        {
            // The scope and the initializers resolved from it are disposed when this method
            // returns.
            using var scope = this.ServiceProvider.CreateScope();

            // InitializeTask's constructor reads this provider, so it must be set before
            // GetServices builds the initializers.
            HostServiceProvider.SetInitServiceProvider(scope.ServiceProvider);

            // OrderBy is stable, so initializers with equal Order keep their registration order.
            var todo = scope.ServiceProvider.GetServices<IInitializeTask>().OrderBy(i => i.Order).ToList();
            var done = new List<string>();

            while (todo.Count > 0)
            {
                // Takes the lowest-Order initializer whose dependencies are all done; e.g. A
                // (Order 10, depends on "B") and B (Order 100): B runs first, then A.
                var initializer = todo.FirstOrDefault(i => i.Dependencies == null || i.Dependencies.All(d => done.Contains(d)));

                if (initializer == null)
                {
                    // Reached on a dependency cycle or a name no initializer reports; the
                    // exception aborts StartAsync.
                    throw new Exception("Initializer Dependencies cannot be fulfilled");
                }

                // Initializers run one after another, each awaited before the next is chosen.
                await Task.Run(() => initializer.RunAsync(cancellationToken));

                todo.Remove(initializer);
                // Dependency strings are matched exactly against these recorded names.
                done.Add(initializer.Name ?? initializer.GetType().Name);
            }

            HostServiceProvider.SetInitServiceProvider(null);
        }

        private async Task RunBackgroundTasksAsync(CancellationToken cancellationToken)
        {
            // Starts every auto-start task concurrently; WhenAll waits until all of them end and
            // then throws if any failed, so one failure does not stop the others.
            await Task.WhenAll(this.ServiceProvider.GetServices<IBackgroundTask>().Where(s => s.AutoStart).ToList().Select(t => Task.Run(() => t.RunAsync(cancellationToken))).ToList());
        }
    }
}
