/*
 * Restartable background task that runs RunTaskAsync whenever a scheduled time falls due. NextRun
 * holds the due time, and Run, Stop and Schedule change it under LockObject and wake the work loop
 * through RunEvent. OnWorkAsync asks GetTaskDelay how long to wait and waits on RunEvent when a
 * run is not yet due. When it is due, it runs RunTaskAsync under a token linked to the outer token
 * and a stop token that Stop cancels. The delay each run returns schedules the next one.
 * StartTaskAsync supplies the first delay after every start, and MinimumDelay and MaximumDelay
 * bound each scheduled time relative to LastRun.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Services;
using Platform.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting.Tasks
{
    public abstract class WorkerBackgroundTask : RestartableBackgroundTask
    {
        private readonly ILogger? MyLogger;
        protected readonly IClockService ClockService;
        /// <summary>
        /// Auto-reset: a Set while the loop is busy leaves the event signaled, so the next wait
        /// ends at once and the delay is recomputed.
        /// </summary>
        protected readonly AsyncAutoResetEvent RunEvent;

        public WorkerBackgroundTask()
        {
            this.MyLogger = this.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(this.GetType().FullName + " (Platform.Hosting.WorkerBackgroundTask)");
            this.ClockService = this.ServiceProvider.GetRequiredService<IClockService>();
            this.RunEvent = new AsyncAutoResetEvent(false);
        }

        private object LockObject = new object();

        protected TimeSpan? MinimumDelay { get; set; }

        protected TimeSpan? MaximumDelay { get; set; }

        /// <summary>
        /// Recorded by GetTaskDelay when a run falls due, so it marks when a run began, not when it
        /// ended.
        /// </summary>
        protected DateTimeOffset? LastRun { get; set; }

        /// <summary>
        /// Null means nothing is scheduled, and GetTaskDelay then waits without limit for RunEvent.
        /// </summary>
        protected DateTimeOffset? NextRun { get; set; }

        public void Run()
        {
            lock (this.LockObject)
            {
                // Sets the due time directly, bypassing Schedule's MinimumDelay and MaximumDelay
                // bounds.
                this.NextRun = this.ClockService.Now;
                this.RunEvent.Set();
            }
        }

        /// <summary>
        /// Replaced between runs inside OnWorkAsync once cancelled, like the restart source in the
        /// base class.
        /// </summary>
        private CancellationTokenSource? StopTokenSource;

        public void Stop()
        {
            lock (this.LockObject)
            {
                // Clears any pending run and cancels the current run; the loop keeps going and
                // waits for the next Run or Schedule.
                this.NextRun = null;
                this.RunEvent.Set();
                this.StopTokenSource?.Cancel();
            }
        }

        /// <summary>
        /// Without reschedule the earlier time wins: NextRun 10:05 and Schedule(10 min) at 10:00
        /// gives 10:10 &gt; 10:05, so 10:05 stays. With MinimumDelay 5 min and LastRun 10:00, a run
        /// at 10:02 moves to 10:05. With MaximumDelay 30 min, 11:00 moves to 10:30. Maximum is
        /// applied last, so it wins when it is below the minimum.
        /// </summary>
        protected virtual void Schedule(TimeSpan delay = default, bool reschedule = false)
        {
            var now = this.ClockService.Now;

            lock (this.LockObject)
            {
                var run = now + delay;

                if (this.NextRun == null || reschedule)
                {
                    // With reschedule the new time replaces NextRun even when it is later.
                    this.NextRun = run;
                }
                else if (run > this.NextRun)
                {
                    run = this.NextRun.Value;
                }

                if (this.MinimumDelay != null && this.LastRun != null)
                {
                    if (run < this.LastRun + this.MinimumDelay)
                    {
                        run = this.LastRun.Value + this.MinimumDelay.Value;
                    }
                }

                if (this.MaximumDelay != null && this.LastRun != null)
                {
                    if (run > this.LastRun + this.MaximumDelay)
                    {
                        run = this.LastRun.Value + this.MaximumDelay.Value;
                    }
                }

                // The bounds above apply even to a rescheduled time.
                this.NextRun = run;

                // Wakes the work loop so it recomputes its wait from the new time.
                this.RunEvent.Set();
            }
        }

        protected virtual TimeSpan GetTaskDelay()
        {
            lock (this.LockObject)
            {
                var now = this.ClockService.Now;

                // E.g. NextRun 10:05 at 10:02 gives 3 minutes; overdue times become zero below.
                var delay = (this.NextRun != null ? this.NextRun.Value - now : Timeout.InfiniteTimeSpan);

                // InfiniteTimeSpan is minus one millisecond, so it is excluded from the clamp to
                // zero.
                if (delay < TimeSpan.Zero && delay != Timeout.InfiniteTimeSpan)
                {
                    delay = TimeSpan.Zero;
                }

                // A zero delay claims the run under the lock, so a Schedule during the run
                // compares against a cleared NextRun and sets it directly.
                if (delay == TimeSpan.Zero)
                {
                    this.LastRun = now;
                    this.NextRun = null;
                }

                return delay;
            }
        }

        protected virtual Task<TimeSpan?> StartTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
        {
            // By default the first run is due at once after every start or restart.
            return Task.FromResult<TimeSpan?>(TimeSpan.Zero);
        }

        protected override async Task OnStartAsync(CancellationToken cancellationToken)
        {
            var delay = await this.StartTaskAsync(this.ClockService.Now, cancellationToken);

            // Null leaves nothing scheduled until Run or Schedule is called.
            if (delay.HasValue)
            {
                // No reschedule flag, so a NextRun left from before a restart is kept when it is
                // earlier.
                this.Schedule(delay.Value);
            }
        }

        protected virtual Task OnStartedRunAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnStoppedRunAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected override async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            do
            {
                try
                {
                    var delay = this.GetTaskDelay();

                    this.MyLogger?.Trace($"Next run in {delay}");

                    if (delay != TimeSpan.Zero)
                    {
                        await this.RunEvent.WaitAsync(delay, cancellationToken);

                        // Continue jumps to the loop condition, so OnStoppedRunAsync runs only
                        // after real run attempts, not after waits.
                        continue;
                    }

                    lock (this.LockObject)
                    {
                        // Same dispose-and-replace rule as the restart source in
                        // RestartableBackgroundTask.
                        if (this.StopTokenSource?.IsCancellationRequested ?? false)
                        {
                            this.StopTokenSource.Dispose();
                            this.StopTokenSource = null;
                        }

                        if (this.StopTokenSource == null)
                        {
                            this.StopTokenSource = new CancellationTokenSource();
                        }
                    }

                    // A Stop during this call still cancels the stop token, so the run below
                    // starts cancelled.
                    await this.OnStartedRunAsync(cancellationToken);

                    using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, this.StopTokenSource.Token);

                    // The time passed is read after OnStartedRunAsync, so it can be later than
                    // LastRun.
                    var rescheduleDelay = await this.RunTaskAsync(this.ClockService.Now, linkedTokenSource.Token);

                    // Null leaves no next run unless Run or Schedule was called during this run.
                    if (rescheduleDelay.HasValue)
                    {
                        this.Schedule(rescheduleDelay.Value);
                    }
                }
                catch (Exception exception) when (!cancellationToken.IsCancellationRequested)
                {
                    // Failures are logged and the loop goes on, with no reschedule; a cancelled
                    // outer token, host or Restart, lets the exception end OnWorkAsync, while a
                    // Stop alone is logged here.
                    this.MyLogger?.Error(exception, "Delayed Task Failed");
                }

                try
                {
                    // Runs after each run attempt, whether it succeeded or its failure was logged.
                    await OnStoppedRunAsync(cancellationToken);
                }
                catch (Exception exception)
                {
                    this.Logger?.Error(exception, "Handling Stopped Delayed Task Failed");
                }
            }
            while (true);
        }

        /// <summary>
        /// Returns the delay to the next run, or null for none.
        /// </summary>
        protected abstract Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, CancellationToken cancellationToken);
    }
}
