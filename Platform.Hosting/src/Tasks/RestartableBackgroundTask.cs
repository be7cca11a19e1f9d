/*
 * Background task that keeps a unit of work running and restarts it after it stops, fails or is
 * told to restart. Each loop pass calls OnStartAsync, sets IsStarted, and runs OnWorkAsync under a
 * token linked to both the host token and a restart token. It then calls OnStoppedAsync, resets
 * IsStarted and waits the retry delay. Restart cancels the restart token so the current work ends.
 * Close does the same and also marks the task complete so the loop exits. The restart token source
 * is shared with the loop under LockObject.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Tasks;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting.Tasks
{
    public abstract class RestartableBackgroundTask : BackgroundTask
    {
        private readonly ILogger? MyLogger;

        /// <summary>
        /// Set once start has succeeded and reset after each stop, so other code can await
        /// readiness.
        /// </summary>
        public AsyncManualResetEvent IsStarted { get; set; } = new AsyncManualResetEvent(false);

        public RestartableBackgroundTask()
        {
            this.MyLogger = this.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(this.GetType().FullName + " (Platform.Hosting.RestartableBackgroundTask)");
        }

        private object LockObject = new object();

        private bool IsComplete = false;

        /// <summary>
        /// Pause between loop passes, applied after every stop including a requested restart.
        /// </summary>
        public virtual TimeSpan GetRetryDelay()
        {
            return TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Replaced only by the loop once it has been cancelled; Restart and Close cancel it under
        /// the same lock so they never touch a disposed source.
        /// </summary>
        private CancellationTokenSource? RestartTokenSource;

        public void Restart()
        {
            lock (this.LockObject)
            {
                // Does nothing before the first pass creates the source.
                this.RestartTokenSource?.Cancel();
            }
        }

        public void Close()
        {
            lock (this.LockObject)
            {
                // The loop checks this flag only at the top of each pass, so it exits after the
                // current pass and its retry delay.
                this.IsComplete = true;
                this.RestartTokenSource?.Cancel();
            }
        }

        protected override async Task RunAsync(CancellationToken cancellationToken)
        {
            while (!this.IsComplete && !cancellationToken.IsCancellationRequested)
            {
                try
                {
                    CancellationTokenSource? RestartTokenSource;

                    lock (this.LockObject)
                    {
                        // A source cancelled by Restart or Close is disposed and replaced; a
                        // source that was never cancelled is reused for the next pass.
                        if (this.RestartTokenSource?.IsCancellationRequested ?? false)
                        {
                            this.RestartTokenSource.Dispose();
                            this.RestartTokenSource = null;
                        }

                        if (this.RestartTokenSource == null)
                        {
                            this.RestartTokenSource = new CancellationTokenSource();
                        }
                        
                        // The local copy keeps the token used below tied to this pass even if the
                        // field is replaced.
                        RestartTokenSource = this.RestartTokenSource;
                    }

                    // Only the host token reaches OnStartAsync, but a Restart during start still
                    // cancels the restart token, so the linked token below starts out cancelled.
                    await this.OnStartAsync(cancellationToken);

                    using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, RestartTokenSource.Token);

                    this.IsStarted.Set();

                    await this.OnWorkAsync(linkedTokenSource.Token);

                    // Reached only when OnWorkAsync returns on its own; the default OnWorkAsync
                    // throws on cancellation, so a Restart is logged by the catch below instead.
                    this.MyLogger?.Warning("Server Work Stopped, will restart.");
                }
                catch (Exception exception) when(!cancellationToken.IsCancellationRequested)
                {
                    // The filter lets exceptions pass once the host token is cancelled, so
                    // shutdown leaves the loop without OnStoppedAsync or the retry delay.
                    this.MyLogger?.Error(exception, "Server Work Failed, will restart.");
                }

                try
                {
                    await this.OnStoppedAsync();
                }
                catch (Exception exception)
                {
                    this.Logger?.Error(exception, "Server Handling Stopped Failed.");
                }

                this.IsStarted.Reset();

                // No token is passed, so cancellation or Close during this delay takes effect only
                // after it elapses.
                await Task.Delay(this.GetRetryDelay());
            }
        }

        protected virtual Task OnStartAsync(CancellationToken cancellationToken)
        {
            return Task.CompletedTask;
        }

        protected virtual Task OnWorkAsync(CancellationToken cancellationToken)
        {
            return Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
        }

        protected virtual Task OnStoppedAsync()
        {
            return Task.CompletedTask;
        }
    }
}
