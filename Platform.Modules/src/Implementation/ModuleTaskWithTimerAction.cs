/*
 * Runs an endless background loop that alternates between asking a subclass how long to stay idle
 * and running the subclass's timer action. The loop in OnWorkAsync calls GetIdleDurationAsync,
 * waits on a shared auto-reset event for that long, and then calls OnTimerAsync. RecalculateTimer
 * sets the same event, which lets callers on other threads cut a wait short so the idle duration
 * is computed again. A failure in either step is logged, followed by a pause of up to ten seconds.
 * Cancellation is the only way the loop ends.
 */
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Services;
using Platform.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation;

public abstract class ModuleTaskWithTimerAction : ModuleTaskWithWorker
{
    /// <summary>
    /// Null when no logger factory is given, which is why every logging call below uses the
    /// null-conditional operator.
    /// </summary>
    private readonly ILogger Logger;
    /// <summary>
    /// Shared between RecalculateTimer, which sets it, and the worker loop, which waits on it. It
    /// is created with isSet true.
    /// </summary>
    private AsyncAutoResetEvent _RecalculateEvent;

    public ModuleTaskWithTimerAction(ILoggerFactory loggerFactory = null, IRandomService randomService = null)
        : base(loggerFactory, randomService)
    {
        Logger = loggerFactory?.CreateLogger<ModuleTaskWithTimerAction>();
        _RecalculateEvent = new AsyncAutoResetEvent(isSet: true);
    }

    /// <summary>
    /// Can be called from any thread to make the worker get a new idle duration. An
    /// ObjectDisposedException from the event is swallowed, so calls made after the event is
    /// disposed have no effect.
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

    protected override async Task OnWorkAsync(CancellationToken cancellationToken)
    {
        while (true)
        {
            try
            {
                TimeSpan? timespan;
                using (var section = new LoggerSection(Logger, LogLevel.Trace, "GetIdleDuration", LoggerContext))
                    timespan = await GetIdleDurationAsync(cancellationToken);

                // A null duration means no run is scheduled. It becomes an infinite wait, so only
                // a RecalculateTimer signal or cancellation ends it.
                if (!timespan.HasValue)
                {
                    Logger?.Debug(LoggerContext, "No timer run");
                    timespan = Timeout.InfiniteTimeSpan;
                }
                else if (timespan.Value <= TimeSpan.Zero)
                {
                    // Overdue runs are clamped to zero. For example, -5s becomes zero, and the
                    // wait below is skipped so the action runs at once.
                    timespan = TimeSpan.Zero;
                }
                else
                {
                    Logger?.Debug(LoggerContext, $"Next timer run in {timespan}");
                }

                // When WaitAsync returns true, the action is skipped and the loop asks for a new
                // duration. A false result, or a zero duration that skips the wait, falls through
                // to OnTimerAsync.
                if (timespan != TimeSpan.Zero && await _RecalculateEvent.WaitAsync(timespan.Value, cancellationToken))
                    continue;
            }
            catch (Exception exception)
            {
                // When the error comes from cancellation, this throws OperationCanceledException
                // and ends the loop. Otherwise the error is logged and the loop backs off for up
                // to ten seconds.
                cancellationToken.ThrowIfCancellationRequested();
                Logger?.Error(LoggerContext, exception, "Error calculating next timer run");
                await _RecalculateEvent.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
                // Retries the duration calculation after the back-off. The wait's result is
                // ignored.
                continue;
            }

            try
            {
                using (new LoggerSection(Logger, LogLevel.Trace, "TimerAction", LoggerContext))
                    await OnTimerAsync(cancellationToken);
            }
            catch (Exception exception)
            {
                cancellationToken.ThrowIfCancellationRequested();
                Logger?.Error(LoggerContext, exception, "Error Running timer action");
                await _RecalculateEvent.WaitAsync(TimeSpan.FromSeconds(10), cancellationToken);
            }
        }
    }

    protected abstract Task<TimeSpan?> GetIdleDurationAsync(CancellationToken cancellationToken);

    protected abstract Task OnTimerAsync(CancellationToken cancellationToken);
}
