using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using Platform.Logging;
using Platform.Services;
using Platform.Tasks;

namespace Platform.Modules.Implementation
{
    /// <summary>
    /// Module base class with Timer
    /// </summary>
    public abstract class ModuleTaskWithTimer : ModuleTaskWithWorker
    {
        private readonly ILogger Logger;

        private AsyncAutoResetEvent _RecalculateEvent;

        /// <summary>
        /// Constructor with the logger factory and services
        /// </summary>
        /// <param name="loggerFactory"></param>
        /// <param name="randomService"></param>
        public ModuleTaskWithTimer(ILoggerFactory loggerFactory = null, IRandomService randomService = null) : base(loggerFactory, randomService)
        {
            Logger = loggerFactory?.CreateLogger<ModuleTaskWithTimer>();

            // Starting signalled makes the first positive-interval wait return at once. The first
            // pass therefore recalculates instead of running the timer.
            _RecalculateEvent = new AsyncAutoResetEvent(true);
        }

        /// <summary>
        /// Duration to wait before retrying the timer if an error occurred.
        /// </summary>
        protected virtual TimeSpan ErrorRetryPeriod => TimeSpan.FromSeconds(10);

        /// <summary>
        /// Gets the duration until the timer will be executed
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected abstract Task<TimeSpan?> GetIdleDurationAsync(CancellationToken cancellationToken);

        /// <summary>
        /// Recalcualate the timer
        /// </summary>
        public void RecalculateTimer()
        {
            try
            {
                _RecalculateEvent?.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Runs the timer until cancelled
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected override async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            // Duration calculation and the timer action have separate try blocks. Each logs its
            // own failure and waits ErrorRetryPeriod, and RecalculateTimer cuts that wait short.
            while (!cancellationToken.IsCancellationRequested)
            {
                try
                {
                    TimeSpan? timerInterval;

                    //
                    // Retrieve next event time
                    //
                    using (new LoggerSection(Logger, LogLevel.Trace, "GetIdleDuration", LoggerContext))
                    {
                        timerInterval = await GetIdleDurationAsync(cancellationToken);
                    }

                    // Null means no run is scheduled. The infinite wait then ends only through
                    // RecalculateTimer or cancellation.
                    if (timerInterval == null)
                    {
                        Logger?.Debug(LoggerContext, "No timer run");

                        timerInterval = Timeout.InfiniteTimeSpan;
                    }
                    else if (timerInterval.Value <= TimeSpan.Zero)
                    {
                        // Zero or negative durations run the action immediately, without waiting.
                        timerInterval = TimeSpan.Zero;
                    }
                    else
                    {
                        Logger?.Debug(LoggerContext, $"Next timer run in {timerInterval}");
                    }

                    //
                    // Wait for the timer duration to expire
                    //
                    if (timerInterval.Value != TimeSpan.Zero)
                    {
                        // True means RecalculateTimer signalled, so the interval is recomputed
                        // without running the action. A timeout falls through to OnTimerAsync.
                        if (await _RecalculateEvent.WaitAsync(timerInterval.Value, cancellationToken))
                        {
                            continue; // continues the while cancellationToken.IsCancellationRequested loop
                        }
                    }
                }
                //
                // Catch ALL exceptions 
                //
                catch (Exception exception)
                {
                    //
                    // Throw on cancel
                    //
                    cancellationToken.ThrowIfCancellationRequested();

                    //
                    // Loggit
                    //
                    Logger?.Error(LoggerContext, exception, "Error calculating next timer run");

                    //
                    // Await to not-spot on error
                    //
                    await _RecalculateEvent.WaitAsync(ErrorRetryPeriod, cancellationToken);

                    // After a calculation error the action is skipped and the interval is
                    // recomputed.
                    continue; // continues the while cancellationToken.IsCancellationRequested loop
                }

                // The action only runs after a timeout or a zero interval. The next pass then
                // computes a fresh interval.
                try
                {
                    //
                    // Process timer event
                    //
                    using (new LoggerSection(Logger, LogLevel.Trace, "TimerAction", LoggerContext))
                    {
                        await OnTimerAsync(cancellationToken);
                    }
                }
                //
                // Catch ALL exceptions 
                //
                catch (Exception exception)
                {
                    //
                    // Throw on cancel
                    //
                    cancellationToken.ThrowIfCancellationRequested();

                    //
                    // Loggit
                    //
                    Logger?.Error(LoggerContext, exception, "Error Running timer action");

                    //
                    // Await to not-spot on error
                    //
                    await _RecalculateEvent.WaitAsync(ErrorRetryPeriod, cancellationToken);

                    // After an action error the retry pause is applied before the next interval is
                    // computed.
                    continue; // continues the while cancellationToken.IsCancellationRequested loop
                }
            }
        }

        /// <summary>
        /// The work to be performed on the next timer run
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected virtual Task OnTimerAsync(CancellationToken cancellationToken)
        {
            //
            // Default no-op
            //
            return Task.CompletedTask;
        }
    }
}
