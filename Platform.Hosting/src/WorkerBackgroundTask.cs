/*
 * Schedules runs of a worker against stopwatch elapsed times, inside each pass of the restartable
 * base. NextRun holds the next due time, or null when nothing is pending. Run, Stop, Cancel and
 * Schedule change it under the RunEvent lock and signal RunEvent so that the loop in
 * InternalOnRunAsync reads it again. That loop runs OnRunAsync when GetTaskDelayAsync reports zero
 * and schedules the delay the run returns; otherwise it waits for the due time or a signal. The
 * generic subclasses add a locked item queue, or resolve an IWorkerTask from a new
 * dependency-injection scope for each start and run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Platform.Delays.Options;
using Platform.Delays.Services;
using Platform.DependencyInjection;
using Platform.Models;
using Platform.Services;
using Platform.Tasks;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Hosting;

[GenerateService<ILogger>("MyLogger")]
[GenerateService<IClockService>(accessibility: PropertyAccessibility.Internal)]
[GenerateService<IStopwatchService>(accessibility: PropertyAccessibility.Internal)]
public abstract partial class WorkerBackgroundTask : RestartableBackgroundTask
{
    /// <summary>
    /// Serves both as the lock for NextRun and LastRun and as the wake-up signal for the loop in
    /// InternalOnRunAsync.
    /// </summary>
    protected readonly AsyncAutoResetEvent RunEvent = new AsyncAutoResetEvent();
    
    /// <summary>
    /// MinimumDelay and MaximumDelay bound how soon and how late after LastRun Schedule may place
    /// the next run. Each bound is ignored while it is null or before any run has been claimed.
    /// </summary>
    protected TimeSpan? MinimumDelay { get; set; }
    
    protected TimeSpan? MaximumDelay { get; set; }
    
    /// <summary>
    /// Set by GetTaskDelayAsync to the elapsed time at which a run was claimed.
    /// </summary>
    protected TimeSpan? LastRun { get; set; }
    
    protected TimeSpan? NextRun { get; set; }

    /// <summary>
    /// Backoff for failed iterations: GetDelay gives the wait in the catch of InternalOnRunAsync,
    /// and Start is called after each iteration that does not throw.
    /// </summary>
    protected readonly ExponentialDelayAlgorithm Delay = new ExponentialDelayAlgorithm(new ExponentialDelaySettings{ StartDelay = "0s", MinimumDelay = "1s", MaximumDelay = "1m" });
    
    private CancellationTokenSource CancellationTokenSource = new CancellationTokenSource();
    
    /// <summary>
    /// Makes a run due now and wakes the loop. Unlike Schedule, it replaces any pending time and
    /// skips the MinimumDelay and MaximumDelay bounds.
    /// </summary>
    public void Run()
    {
        lock (RunEvent)
        {
            NextRun = StopwatchService.Elapsed;
            RunEvent.Set();
        }
    }

    /// <summary>
    /// Drops any pending run and wakes the loop, which then waits with no timeout until the next
    /// signal. A run already under way continues.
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
    /// Also aborts the current wait or run: cancelling the old source throws inside
    /// InternalOnRunAsync, which then waits the backoff delay before looping.
    /// </summary>
    public void Cancel()
    {
        lock (RunEvent)
        {
            NextRun = null;
            var cancellationTokenSource = CancellationTokenSource;
            CancellationTokenSource = new CancellationTokenSource();
            cancellationTokenSource.Cancel();
        }
    }

    /// <summary>
    /// Without reschedule, an earlier existing NextRun wins. The result is then clamped between
    /// LastRun plus MinimumDelay and LastRun plus MaximumDelay. For example, at now 100s with delay
    /// 30s and NextRun 110s the candidate stays 110s; with LastRun 95s and MinimumDelay 20s it
    /// becomes 115s.
    /// </summary>
    protected virtual void Schedule(TimeSpan delay = default, bool reschedule = false)
    {
        var now = StopwatchService.Elapsed;
        lock (RunEvent)
        {
            var nextRun = now + delay;
            if (NextRun is not {} || reschedule)
            {
                NextRun = nextRun;
            }
            else if (nextRun > NextRun)
            {
                nextRun = NextRun.Value;
            }
            if (MinimumDelay is {} && LastRun is {})
            {
                if (nextRun < LastRun + MinimumDelay)
                {
                    nextRun = LastRun.Value + MinimumDelay.Value;
                }
            }
            if (MaximumDelay is {} && LastRun is {})
            {
                if (nextRun > LastRun + MaximumDelay)
                {
                    nextRun = LastRun.Value + MaximumDelay.Value;
                }
            }
            NextRun = nextRun;
            RunEvent.Set();
        }
    }

    /// <summary>
    /// Returns the time left until NextRun, floored at zero, or an infinite span when nothing is
    /// scheduled. A zero result claims the run: LastRun becomes now and NextRun is cleared, so the
    /// caller must run at once. For example, NextRun 12s at now 15s gives max(0, -3s), which is 0.
    /// </summary>
    protected virtual Task<TimeSpan> GetTaskDelayAsync(CancellationToken cancellationToken)
    {
        lock (RunEvent)
        {
            var now = StopwatchService.Elapsed;
            var timeSpan = NextRun is {} ? new TimeSpan(Math.Max(0, (NextRun.Value - now).Ticks)) : Timeout.InfiniteTimeSpan;
            if (timeSpan == TimeSpan.Zero)
            {
                LastRun = now;
                NextRun = null;
            }
            return Task.FromResult(timeSpan);
        }
    }

    /// <summary>
    /// The start delay is scheduled without reschedule, so an earlier time already set, for
    /// instance by Run, is kept. A null result schedules nothing.
    /// </summary>
    protected override async Task OnStartAsync(CancellationToken cancellationToken)
    {
        var nextRun = await OnStartAsync(StopwatchService.GetMoment(), cancellationToken);
        if (nextRun is {})
        {
            Schedule(nextRun.Value, false);
        }
    }
    
    protected virtual Task<TimeSpan?> OnStartAsync(ApplicationMoment now, CancellationToken cancellationToken)
        => OnStartAsync(now.DateTime, cancellationToken);
    
    /// <summary>
    /// The default asks for a first run immediately after each start.
    /// </summary>
    [Obsolete("Override OnStartAsync with ApplicationMoment")]
    protected virtual Task<TimeSpan?> OnStartAsync(DateTimeOffset now, CancellationToken cancellationToken) => Task.FromResult((TimeSpan?)TimeSpan.Zero);
    
    protected virtual Task<TimeSpan?> OnRunAsync(ApplicationMoment now, CancellationToken cancellationToken)
        => OnRunAsync(now.DateTime, cancellationToken);
    
    /// <summary>
    /// The default forwards to the cancellation-only OnRunAsync and returns null, so later runs
    /// happen only through Run or Schedule.
    /// </summary>
    [Obsolete("Override OnRunAsync with ApplicationMoment")]
    protected virtual async Task<TimeSpan?> OnRunAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        await OnRunAsync(cancellationToken);
        return null;
    }

    /// <summary>
    /// The cancel source is disposed only after the base loop has ended.
    /// </summary>
    protected override async Task OnRunsAsync(CancellationToken cancellationToken)
    {
        await base.OnRunsAsync(cancellationToken);
        CancellationTokenSource.Dispose();
    }
    
    protected internal override async Task InternalOnRunAsync(CancellationToken cancellationToken)
    {
        while (!cancellationToken.IsCancellationRequested)
        {
            try
            {
                // Linking the source used by Cancel lets it abort the current wait or run without
                // ending the restart loop. Cancel puts a fresh source in place, so later passes
                // link to an uncancelled token.
                using var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, CancellationTokenSource.Token);
                var delay = await GetTaskDelayAsync(cancellationTokenSource.Token);
                // GetTaskDelayAsync has already cleared NextRun, so a returned delay reschedules
                // with reschedule true. It replaces any time set during the run, within the
                // MinimumDelay and MaximumDelay bounds.
                if (delay == TimeSpan.Zero)
                {
                    var now = StopwatchService.GetMoment();
                    var nextRun = await OnRunAsync(now, cancellationTokenSource.Token);
                    if (nextRun is {})
                    {
                        Schedule(nextRun.Value, true);
                    }
                }
                else
                {
                    // Returns early when Run, Stop or Schedule signal RunEvent, and the loop then
                    // reads the delay again.
                    await RunEvent.WaitAsync(delay, cancellationTokenSource.Token);
                }
                Delay.Start();
            }
            catch
            {
                // Any failure, including Cancel, waits the backoff. This wait uses the pass token,
                // so a Restart or host cancellation ends it by throwing out to the base loop,
                // which treats that as a restart rather than a failure.
                var delay = Delay.GetDelay();
                await Task.Delay(delay, cancellationToken);
            }
        }
    }
}

/// <summary>
/// Items are added by Enqueue or Schedule and removed by Dequeue, each under the Queue lock, which
/// is separate from the RunEvent lock.
/// </summary>
public abstract class WorkerBackgroundTask<TItem> : WorkerBackgroundTask
{
    protected readonly List<TItem> Queue = new List<TItem>();
    
    /// <summary>
    /// With the default delay this asks for a run as soon as MinimumDelay allows, and an earlier
    /// pending time is kept.
    /// </summary>
    public void Schedule(TItem item, TimeSpan schedule = default)
    {
        Enqueue(item);
        Schedule(schedule);
    }
    
    public void Schedule(IEnumerable<TItem> items, TimeSpan schedule = default)
    {
        Enqueue(items);
        Schedule(schedule);
    }
    
    public void Enqueue(TItem item)
    {
        Enqueue(new[]{item});
    }
    
    public void Enqueue(IEnumerable<TItem> items)
    {
        // An empty sequence adds nothing and takes no lock.
        if (!items.Any()) return;
        lock (Queue)
        {
            Queue.AddRange(items);
        }
    }

    /// <summary>
    /// Clears pending items and drops the pending run, while a run under way finishes. CancelQueue
    /// differs by also aborting the current run through Cancel.
    /// </summary>
    public void ResetQueue()
    {
        lock (Queue)
        {
            Queue.Clear();
        }
        Stop();
    }
    
    public void CancelQueue()
    {
        lock (Queue)
        {
            Queue.Clear();
        }
        Cancel();
    }

    /// <summary>
    /// Takes every item in one step under the lock, so items added afterwards stay for a later
    /// call.
    /// </summary>
    public TItem[] Dequeue()
    {
        lock (Queue)
        {
            var array = Queue.ToArray();
            Queue.Clear();
            return array;
        }
    }

    public TItem[] Dequeue(Func<TItem, bool> selection)
    {
        // A null selection takes every item, like Dequeue without arguments.
        if (selection == null) selection = _ => true;
        lock (Queue)
        {
            var array = Queue.Where(selection).ToArray();
            Queue.RemoveAll(item => selection(item));
            return array;
        }
    }
}

/// <summary>
/// Hands start and run to a TTask resolved from a new scope on each call and passes this instance
/// cast to TBackgroundTask. The cast succeeds only when the concrete class is TBackgroundTask or
/// derives from it.
/// </summary>
public abstract class WorkerBackgroundTask<TBackgroundTask, TTask> : WorkerBackgroundTask where TBackgroundTask : WorkerBackgroundTask<TBackgroundTask, TTask> where TTask : IWorkerTask<TBackgroundTask, TTask>
{
    /// <summary>
    /// These override the DateTimeOffset overloads, which the ApplicationMoment overloads reach by
    /// passing the moment's DateTime. The scope is disposed once the awaited call returns.
    /// </summary>
    protected override async Task<TimeSpan?> OnStartAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<TTask>().StartAsync(now, (TBackgroundTask)this, cancellationToken);
    }
    
    protected override async Task<TimeSpan?> OnRunAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<TTask>().RunAsync(now, (TBackgroundTask)this, cancellationToken);
    }
}

/// <summary>
/// Uses the same delegation as the two-parameter form, adds the item queue, and constrains TTask to
/// the item-aware IWorkerTask.
/// </summary>
public abstract class WorkerBackgroundTask<TItem, TBackgroundTask, TTask> : WorkerBackgroundTask<TItem> where TBackgroundTask : WorkerBackgroundTask<TItem, TBackgroundTask, TTask> where TTask : IWorkerTask<TItem, TBackgroundTask, TTask>
{
    protected override async Task<TimeSpan?> OnStartAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<TTask>().StartAsync(now, (TBackgroundTask)this, cancellationToken);
    }
    
    protected override async Task<TimeSpan?> OnRunAsync(DateTimeOffset now, CancellationToken cancellationToken)
    {
        using var scope = ServiceProvider.CreateScope();
        return await scope.ServiceProvider.GetRequiredService<TTask>().RunAsync(now, (TBackgroundTask)this, cancellationToken);
    }
}
