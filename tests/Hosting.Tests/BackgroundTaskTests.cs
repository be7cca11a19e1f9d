/*
 * Tests two kinds of background work in the hosting layer. The first is a restartable task that is
 * started again after it throws and after Restart is called, until it closes itself. The second is
 * a runner that starts jobs on demand and cancels them when the host exits.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Hosting;

namespace Hosting.Tests;

public class BackgroundTaskTests
{
    private class Flaky(Steps steps, TaskCompletionSource waiting) : RestartableBackgroundTask
    {
        /// <summary>
        /// Counts passes so each one takes a different branch: pass 1 throws, pass 2 blocks until
        /// cancelled, and any later pass closes.
        /// </summary>
        private int Runs;

        /// <summary>
        /// A short retry delay keeps the restart after the first failure quick.
        /// </summary>
        public override TimeSpan GetRetryDelay() => TimeSpan.FromMilliseconds(10);

        protected override Task OnStartAsync(CancellationToken cancellationToken)
        {
            steps.Add("start");
            return Task.CompletedTask;
        }

        protected override async Task OnRunAsync(CancellationToken cancellationToken)
        {
            switch (++Runs)
            {
                case 1:
                    steps.Add("fail");
                    throw new InvalidOperationException("first pass fails");
                case 2:
                    steps.Add("wait");
                    // Tells the test that the task is now blocked here, so Restart is called only
                    // while a run is in progress.
                    waiting.SetResult();
                    // Only cancellation ends this wait, and the test's Restart call is what
                    // supplies it.
                    await Task.Delay(Timeout.Infinite, cancellationToken);
                    break;
                default:
                    steps.Add("close");
                    // Close ends the restart cycle, after which the test expects OnStoppedAsync to
                    // run once.
                    Close();
                    break;
            }
        }

        protected override Task OnStoppedAsync()
        {
            steps.Add("stopped");
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task RestartableBackgroundTask_StartsAgainAfterAFailureAndOnRestart_UntilClosed()
    {
        var steps = new Steps();
        var waiting = new TaskCompletionSource();
        var task = new Flaky(steps, waiting);
        // ExitWhenDone makes the host stop when its background tasks finish, so RunPlatformAsync
        // completes once the task closes.
        var host = Hosts.Create(Hosts.ExitWhenDone(), s => s.AddSingleton<IBackgroundTask>(task)).BuildPlatform();

        var run = host.RunPlatformAsync();
        await waiting.Task.WaitAsync(Hosts.Wait);
        task.Restart();

        Assert.Equal(0, await run.WaitAsync(Hosts.Wait));
        // Start, the first run fails, start again after the retry delay, the second run waits,
        // Restart starts it again, the third run closes, then stopped.
        Assert.Equal(["start", "fail", "start", "wait", "start", "close", "stopped"], steps);
    }

    [Fact]
    public async Task BackgroundTaskRunner_RunsJobs_AndCancelsThemWhenTheHostExits()
    {
        var host = Hosts.Create(new(), s => Module.ConfigureServices(s)).BuildPlatform();
        await host.StartPlatformAsync().WaitAsync(Hosts.Wait);
        var runner = host.Services.GetRequiredService<IBackgroundTaskRunner>();
        var cancelled = new TaskCompletionSource();
        var quick = new TaskCompletionSource();

        // Start is not awaited; this job waits until its token is cancelled and then records that.
        runner.Start("waits", async cancellationToken =>
        {
            try
            {
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                cancelled.SetResult();
            }
        });
        await runner.StartAsync("quick", _ => { quick.SetResult(); return Task.CompletedTask; });
        await quick.Task.WaitAsync(Hosts.Wait);
        // The quick job has finished while the waiting job is still pending, so each job runs on
        // its own.
        Assert.False(cancelled.Task.IsCompleted);

        Assert.Equal(0, await host.ExitPlatformAsync().WaitAsync(Hosts.Wait));
        // Exiting the host cancels the token of the job that is still running.
        Assert.True(cancelled.Task.IsCompleted);
    }
}
