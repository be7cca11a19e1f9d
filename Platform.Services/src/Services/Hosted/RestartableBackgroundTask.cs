/*
 * Runs OnStartAsync and then OnWorkAsync in a loop, restarting when the work fails or is cancelled
 * by Restart, and stopping when Close is called or the host token is cancelled. Each attempt gets
 * a token source linked to the host token, which Restart and Close cancel under a lock. After a
 * failure it waits GetRetryDelay before the next attempt. IsStarted is set between a successful
 * start and the end of each attempt, and OnStoppedAsync runs only when the loop exits.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.Tasks;

namespace Platform.Services.Hosted;

public abstract class RestartableBackgroundTask : BackgroundTask
{
    /// <summary>
    /// Set by Close; once true, the loop exits after the current attempt instead of restarting.
    /// </summary>
    private             bool                       IsComplete;
    private             object                     LockObject           = new object();
    /// <summary>
    /// Linked source of the running attempt; it is cleared under LockObject before the source is
    /// disposed, so Restart and Close see null rather than a disposed source.
    /// </summary>
    private             CancellationTokenSource    RestartTokenSource;

    /// <summary>
    /// Set after OnStartAsync succeeds and reset when the attempt ends, so awaiters resume only
    /// once a start has completed.
    /// </summary>
    public              AsyncManualResetEvent      IsStarted            { get; set; } = new AsyncManualResetEvent(false);


    /// <summary>
    /// Wait after a failed attempt before restarting; the wait is cut short if the attempt's token
    /// is cancelled.
    /// </summary>
    public virtual TimeSpan GetRetryDelay() => TimeSpan.FromSeconds(10);

    /// <summary>
    /// Cancels the current attempt; the loop then begins a fresh one unless Close was called or the
    /// host is stopping. Between attempts the source is null and nothing happens.
    /// </summary>
    public void Restart()
    {
        lock (LockObject)
        {
            RestartTokenSource?.Cancel();
        }
    }

    /// <summary>
    /// Marks the task complete before cancelling, so the finally block sees IsComplete and does not
    /// restart.
    /// </summary>
    public void Close()
    {
        lock (LockObject)
        {
            IsComplete = true;
            RestartTokenSource?.Cancel();
        }
    }

    protected override async Task RunAsync(CancellationToken cancellationToken)
    {
        for (;;)
        {

            // A new linked source per attempt, because a cancelled source cannot be reset, and
            // linking lets host shutdown cancel the attempt too.
            using var tokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            RestartTokenSource = tokenSource;
            var restarting = false;
            var failed = false;

            try
            {
                await OnStartAsync(tokenSource.Token);
                
                IsStarted.Set();

                await OnWorkAsync(tokenSource.Token);
            }
            catch (OperationCanceledException) when (tokenSource.IsCancellationRequested)
            {
            }
            catch (Exception ex) when (!tokenSource.IsCancellationRequested && ex is not TaskCanceledException)
            {
                // Only failures not caused by this attempt's cancellation reach here; a
                // TaskCanceledException raised while the token is still live matches neither
                // filter, so it skips the retry and propagates after the finally block runs
                // OnStoppedAsync.
                Logger?.Error(ex, "Background Task Failed", 73, "RunAsync");
                failed = true;
                
                //
                // Wait before retry
                // 
                try
                {
                    // A cancelled retry wait is swallowed, leaving the finally block to decide
                    // whether to restart.
                    await Task.Delay(GetRetryDelay(), tokenSource.Token);
                }
                catch (OperationCanceledException)
                {
                }
            }
            finally
            {
                lock (LockObject)
                {
                    // Reset under the same lock as the restart decision, so IsStarted is false
                    // before any next attempt begins.
                    IsStarted.Reset();
                
                    RestartTokenSource = null;
                    // Restarts only when the task is not closed, the host token is live, and the
                    // attempt either failed or was cancelled. E.g. after Restart, tokenSource is
                    // cancelled, the host token is live and IsComplete is false, so restarting is
                    // true; OnWorkAsync returning normally sets neither condition, so the loop
                    // ends.
                    if (IsComplete == false && (failed || tokenSource.IsCancellationRequested) && cancellationToken.IsCancellationRequested == false)
                    {
                        restarting = true;
                        Logger?.Debug("Restarting Background Task", 73, "RunAsync");
                    }
                }

                // OnStoppedAsync runs only on the final exit, not between restarts; its exceptions
                // are logged and not rethrown.
                if (restarting == false)
                {
                    try
                    {
                        await OnStoppedAsync();
                    }
                    catch (Exception ex)
                    {
                        Logger?.Error(ex, "Stopped Background Task", 73, "RunAsync");
                    }
                }
            }

            if (restarting)
            {
                continue;
            }

            break;
        }
    }

    /// <summary>
    /// Runs before IsStarted is set; an exception here counts as a failed attempt and triggers the
    /// retry delay.
    /// </summary>
    protected virtual Task OnStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;

    /// <summary>
    /// The default never completes on its own and ends only when the attempt token is cancelled;
    /// through Restart, that leads to a new attempt.
    /// </summary>
    protected virtual Task OnWorkAsync(CancellationToken cancellationToken) => Task.Delay(System.Threading.Timeout.InfiniteTimeSpan, cancellationToken);

    /// <summary>
    /// Called once when the loop ends for good, not after each restart.
    /// </summary>
    protected virtual Task OnStoppedAsync() => Task.CompletedTask;
}
