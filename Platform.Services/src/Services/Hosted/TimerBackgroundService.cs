/*
 * Runs a hosted loop that repeatedly resolves a TServiceTask from a fresh scope and calls it with
 * the current clock time. The delay each call returns sets the next wait on RunEvent, and null
 * means waiting until Run is called or the host stops. Run sets RunEvent to start a pass early.
 * Any exception inside the loop is logged and ends ExecuteAsync.
 */
using System;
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
    public abstract class TimerBackgroundService<TServiceTask> : BackgroundService where TServiceTask : IBackgroundTimerTask
    {
        protected readonly ILogger        Logger;
        protected readonly IServiceProvider ServiceProvider;
        protected readonly IClockService  ClockService;

        protected readonly AsyncAutoResetEvent RunEvent = new AsyncAutoResetEvent(false);

        public TimerBackgroundService()
        {
            ServiceProvider = ServiceLocator.Provider;

            ClockService = ServiceProvider.GetService<IClockService>();

            Logger = ServiceProvider.GetService<ILoggerFactory>().CreateLogger(GetType());
        }

        /// <summary>
        /// Lets a derived class trigger a pass before the current delay expires.
        /// </summary>
        protected void Run()
        {
            RunEvent.Set();
        }

        protected virtual async Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            using var scope    = ServiceProvider.CreateScope();
            var       taskType = scope.ServiceProvider.GetRequiredService<TServiceTask>();
            return await taskType.RunAsync(now, cancellationToken);
        }

        protected override async Task ExecuteAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Wakes the wait on host shutdown so the loop condition is rechecked.
                cancellationToken.Register(RunEvent.Set);

                var delay = (TimeSpan?)TimeSpan.Zero;

                // as long the cancellation token is not canceled we want to run the background services.
                while (!cancellationToken.IsCancellationRequested)
                {
                    // This is a lifted comparison: null is left alone and becomes
                    // Timeout.InfiniteTimeSpan below, while a negative result such as -2 s is
                    // clamped to zero so the next pass starts at once.
                    if (delay < TimeSpan.Zero)
                        delay = TimeSpan.Zero;

                    delay = delay ?? Timeout.InfiniteTimeSpan;

                    if (await RunEvent.WaitAsync(delay.Value, cancellationToken))
                        delay = TimeSpan.Zero;

                    // gets the current time to assign it to the events causing "zero time jumps".
                    var now = ClockService.Now;

                    // Runs on the thread pool, and the returned TimeSpan is the next wait. There
                    // is no inner catch, so a failing pass goes to the outer catch and stops the
                    // loop.
                    var task = Task.Run(async () => await RunTaskAsync(now, cancellationToken));
                    delay = await task;
                }
            }
            catch (Exception ex)
            {
                if (ex is AggregateException aggregateException)
                    ex = aggregateException.Unwrap();

                Logger.LogError(ex, $"{nameof(TimerBackgroundService<TServiceTask>)}() task failed.");
            }
        }
    }
}
