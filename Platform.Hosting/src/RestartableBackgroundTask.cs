/*
 * Runs a subclass's work in repeated passes until Close is called or the host token is cancelled.
 * Each pass publishes a fresh restart source under LockObject so Restart and Close can cancel it,
 * runs OnStartAsync, sets IsStarted and awaits InternalOnRunAsync with a token linked to the host
 * and restart tokens. A pass that fails for another reason is logged and followed by the
 * GetRetryDelay wait. OnStoppedAsync runs once after the loop ends.
 */
using System;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Tasks;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting;

[GenerateService<ILogger>("MyLogger")]
public abstract partial class RestartableBackgroundTask : BackgroundTask
{
    /// <summary>
    /// A zero or negative result skips the wait between a failed pass and the next one.
    /// </summary>
    public virtual TimeSpan GetRetryDelay() => TimeSpan.FromSeconds(10);
    
    private bool IsComplete;
    private object LockObject = new object();
    public AsyncManualResetEvent IsStarted { get; set; } = new AsyncManualResetEvent();
    private CancellationTokenSource RestartTokenSource = new CancellationTokenSource();

    public void Restart()
    {
        lock (LockObject)
        {
            RestartTokenSource?.Cancel();
        }
    }
    
    /// <summary>
    /// IsComplete is set before cancelling so the loop condition ends the loop instead of starting
    /// another pass.
    /// </summary>
    public void Close()
    {
        lock (LockObject)
        {
            IsComplete = true;
            RestartTokenSource?.Cancel();
        }
    }
    
    protected override Task OnRunAsync(CancellationToken cancellationToken)
    {
        return Task.CompletedTask;
    }
    
    protected override async Task OnRunsAsync(CancellationToken cancellationToken)
    {
        // A pass that returns without throwing starts the next one at once, beginning again with
        // OnStartAsync.
        while (!IsComplete && !cancellationToken.IsCancellationRequested)
        {
            using (var restartTokenSource = new CancellationTokenSource())
            {
                lock (LockObject)
                {
                    RestartTokenSource = restartTokenSource;
                }
                try
                {
                    using (var cancellationTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, restartTokenSource.Token))
                    {
                        var cancellation = cancellationTokenSource.Token;
                        await OnStartAsync(cancellation);
                        IsStarted.Set();
                        await InternalOnRunAsync(cancellation);
                    }
                }
                catch (Exception ex)
                {
                    // Cancellation caused by Restart, Close or the host is not logged and gets no
                    // retry wait.
                    if (!restartTokenSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                    {
                        MyLogger.LogError(ex, "Background task pass failed; retrying.");
                        var delay = GetRetryDelay();
                        if (delay > TimeSpan.Zero)
                        {
                            try
                            {
                                // Only the host token can cut this wait short, so Restart and
                                // Close do not end it early.
                                await Task.Delay(delay, cancellationToken);
                            }
                            catch (OperationCanceledException)
                            {
                            }
                        }
                    }
                }
            }
            lock (LockObject)
            {
                RestartTokenSource = new CancellationTokenSource();
            }
        }
        await OnStoppedAsync();
    }
    
    /// <summary>
    /// By default a pass runs OnWorkAsync, which calls OnRunAsync, and the base OnRunAsync does
    /// nothing.
    /// </summary>
    protected internal virtual Task InternalOnRunAsync(CancellationToken cancellationToken) => OnWorkAsync(cancellationToken);
    
    protected virtual Task OnStartAsync(CancellationToken cancellationToken) => Task.CompletedTask;
    
    [Obsolete("Override OnRunAsync")]
    protected virtual Task OnWorkAsync(CancellationToken cancellationToken) => OnRunAsync(cancellationToken);
    
    protected virtual Task OnStoppedAsync() => Task.CompletedTask;
}
