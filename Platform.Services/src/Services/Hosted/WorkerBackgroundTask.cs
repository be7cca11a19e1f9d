/*
 * Schedules repeated runs of RunTaskAsync inside a restartable background task. NextRun holds the
 * pending run time, LastRun holds when the last run was released, and RunEvent, an auto-reset
 * event also used as the lock, wakes the loop whenever the schedule changes. OnWorkAsync
 * repeatedly asks GetTaskDelay how long to wait, waits on RunEvent for that long, and runs the
 * task once the delay reaches zero; a returned delay is fed back through Schedule. Schedule keeps
 * the earliest requested time and clamps it between LastRun plus MinimumDelay and LastRun plus
 * MaximumDelay.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Platform.Services.Abstract;
using Platform.Tasks;

namespace Platform.Services.Hosted;

public abstract class WorkerBackgroundTask : RestartableBackgroundTask
{
    protected readonly IClockService ClockService;
    /// <summary>
    /// Doubles as the lock guarding NextRun and LastRun; setting it wakes OnWorkAsync so it
    /// recomputes its delay.
    /// </summary>
    protected readonly AsyncAutoResetEvent RunEvent;

    protected abstract Task<TimeSpan?> RunTaskAsync(DateTimeOffset now, CancellationToken cancellationToken);

    public WorkerBackgroundTask()
    {
        // ServiceProvider is already set by the BackgroundTask constructor, which runs before this
        // one.
        ClockService = ServiceProvider.GetRequiredService<IClockService>();
        RunEvent = new AsyncAutoResetEvent(false);
    }

    /// <summary>
    /// When set, Schedule places no run earlier than LastRun plus this value once a run has
    /// happened.
    /// </summary>
    protected TimeSpan? MinimumDelay { get; set; }

    /// <summary>
    /// When set, Schedule places no run later than LastRun plus this value; it is checked after
    /// MinimumDelay, so it wins if the two conflict.
    /// </summary>
    protected TimeSpan? MaximumDelay { get; set; }

    /// <summary>
    /// Time at which GetTaskDelay last released a run; null until the first run.
    /// </summary>
    protected DateTimeOffset? LastRun { get; set; }

    /// <summary>
    /// Pending run time; null means no run is pending and GetTaskDelay returns an infinite delay.
    /// </summary>
    protected DateTimeOffset? NextRun { get; set; }

    /// <summary>
    /// Requests an immediate run by setting NextRun directly, bypassing Schedule's clamping.
    /// </summary>
    public void Run()
    {
        lock (RunEvent)
        {
            NextRun = ClockService.Now;
            RunEvent.Set();
        }
    }

    /// <summary>
    /// Drops the pending run; the loop wakes and recomputes an infinite delay.
    /// </summary>
    public void Stop()
    {
        lock (RunEvent)
        {
            NextRun = null;
            RunEvent.Set();
        }
    }

    /// <summary>
    /// The earliest request wins unless reschedule is set. Example: NextRun is now+10s and delay is
    /// 30s, so nextRun stays now+10s, and with reschedule it becomes now+30s. With MinimumDelay 5s
    /// and LastRun now-2s, a zero delay is pushed to now+3s.
    /// </summary>
    protected virtual void Schedule(TimeSpan delay = default, bool reschedule = false)
    {
        var now = ClockService.Now;

        lock (RunEvent)
        {
            var nextRun = now + delay;

            // With no pending run, or when reschedule is requested, the new time replaces any
            // pending one.
            if (NextRun.HasValue == false || reschedule)
            {
                NextRun = nextRun;
            }
            else if (nextRun > NextRun.Value)
            {
                // A later request keeps the earlier pending time.
                nextRun = NextRun.Value;
            }

            if (MinimumDelay.HasValue && LastRun.HasValue)
            {
                if (nextRun < LastRun.Value + MinimumDelay.Value)
                {
                    nextRun = LastRun.Value + MinimumDelay.Value;
                }
            }

            if (MaximumDelay.HasValue && LastRun.HasValue)
            {
                if (nextRun > LastRun.Value + MaximumDelay.Value)
                {
                    nextRun = LastRun.Value + MaximumDelay.Value;
                }
            }

            NextRun = nextRun;

            // Wakes the loop so it recomputes its wait against the new NextRun.
            RunEvent.Set();
        }
    }

    /// <summary>
    /// Returns the time left until NextRun, infinite when none is pending, or zero when due. A zero
    /// result is consumed: LastRun becomes now and NextRun is cleared, so each due run is released
    /// once. Example: NextRun two seconds ago gives -2s, which is clamped to zero and releases the
    /// run.
    /// </summary>
    protected virtual TimeSpan GetTaskDelay()
    {
        lock (RunEvent)
        {
            var now       = ClockService.Now;
            var taskDelay = NextRun.HasValue ? NextRun.Value - now : System.Threading.Timeout.InfiniteTimeSpan;

            // InfiniteTimeSpan is -1 ms, so it is excluded before negative values are clamped to
            // zero.
            if (taskDelay < TimeSpan.Zero && taskDelay != System.Threading.Timeout.InfiniteTimeSpan)
            {
                taskDelay = TimeSpan.Zero;
            }

            if (taskDelay == TimeSpan.Zero)
            {
                LastRun = now;
                NextRun = null;
            }

            return taskDelay;
        }
    }

    /// <summary>
    /// The default start schedules an immediate first run; an override returning null leaves
    /// nothing scheduled.
    /// </summary>
    protected virtual Task<TimeSpan?> StartTaskAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        return Task.FromResult<TimeSpan?>(TimeSpan.Zero);
    }

    /// <summary>
    /// Runs inside RestartableBackgroundTask before IsStarted is set; an exception here fails the
    /// attempt and triggers a retry.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken cancellationToken)
    {
        var delay = await StartTaskAsync(ClockService.Now, cancellationToken);

        if (delay.HasValue)
        {
            Schedule(delay.Value);
        }
    }

    /// <summary>
    /// Never returns normally; it ends only through an exception raised once the token is
    /// cancelled, which the base class handles.
    /// </summary>
    protected override async Task OnWorkAsync(CancellationToken cancellationToken)
    {
        for (;;)
        {
            try
            {
                // Loop to wait until next event
                for(;;)
                {
                    var taskDelay = GetTaskDelay();

                    // Wait for calculated duration
                    if (taskDelay != TimeSpan.Zero)
                    {
                        // Wakes either after the timeout or when Run, Stop or Schedule sets
                        // RunEvent; in both cases the delay is recomputed.
                        await RunEvent.WaitAsync(taskDelay, cancellationToken);
                        continue;
                    }

                    break;
                }

                // Run Task
                var delay = await RunTaskAsync(ClockService.Now, cancellationToken);

                // A null result leaves NextRun cleared by GetTaskDelay, unless Run or Schedule was
                // called during the run, so the loop waits until woken.
                if (delay.HasValue)
                {
                    Schedule(delay.Value);
                }
            }
            catch (Exception ex) when (!cancellationToken.IsCancellationRequested)
            {
                // A single failed run is logged and the loop continues, waiting on whatever
                // NextRun then holds.
                Logger?.Error(ex, "Delayed Task Failed", 125, "OnWorkAsync");
            }
        }
    }
}
