/*
 * Exercises the module task base classes directly. Each task runs with RunAsync on a cancellation
 * token owned by the test and records into a Steps trace. StopAsync cancels that token and waits
 * for the run, ignoring the cancellation it may end with. Small subclasses script each base:
 * Started fails its start a given number of times, and Worker adds an enabled flag, a readiness
 * check and fixed delays. Command asks for one extra run, Queue throws on one item, and the two
 * timer classes take their idle durations from TimerScript. The tests assert the exact order of
 * steps, including when disposables added during a start are cleaned up.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Platform.Delays.Options;
using Platform.Delays.Services;
using Platform.Modules.Implementation;

namespace Modules.Tests;

public class TaskTests
{
    private static async Task StopAsync(CancellationTokenSource cancellation, Task run)
    {
        cancellation.Cancel();
        // Waits at most Steps.Wait; a cancelled run may end with OperationCanceledException, while
        // any other fault still fails the test.
        try { await run.WaitAsync(Steps.Wait); } catch (OperationCanceledException) { }
    }

    private class Started(Steps steps, int failures = 0) : ModuleTask(NullLoggerFactory.Instance)
    {
        /// <summary>
        /// A 10 ms retry period keeps the retry test short.
        /// </summary>
        protected override TimeSpan ErrorRetryPeriod => TimeSpan.FromMilliseconds(10);

        protected override Task OnStartAsync(CancellationToken cancellationToken)
        {
            // The disposable is added before the failure check, so a failed start leaves one as
            // well as a successful start.
            AddDisposable(steps.Disposable("cleanup"));
            // failures-- compares and then decrements: with failures 1, the first start fails and
            // the second succeeds.
            if (failures-- > 0)
            {
                steps.Add("fail");
                throw new InvalidOperationException("start fails");
            }
            steps.Add("start");
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task ModuleTask_StartsThenHoldsUntilCancelled_ThenCleansUp()
    {
        var steps = new Steps();
        using var cancellation = new CancellationTokenSource();
        var run = new Started(steps).RunAsync(cancellation.Token);

        await steps.UntilCount("start", 1);
        await Task.Delay(50);
        // After the start, RunAsync keeps running until the token is cancelled.
        Assert.False(run.IsCompleted);

        await StopAsync(cancellation, run);
        Assert.Equal(["start", "cleanup"], steps.ToArray());
    }

    [Fact]
    public async Task ModuleTask_RetriesAFailedStartAfterItsRetryPeriod()
    {
        var steps = new Steps();
        using var cancellation = new CancellationTokenSource();
        var run = new Started(steps, failures: 1).RunAsync(cancellation.Token);

        await steps.UntilCount("start", 1);
        await StopAsync(cancellation, run);
        // The failed start's disposable is not disposed before the retry; both cleanups come after
        // the cancellation.
        Assert.Equal(["fail", "start", "cleanup", "cleanup"], steps.ToArray());
    }

    private class Worker : ModuleTaskWithWorker
    {
        private readonly Steps Steps;
        public bool Enabled = true;
        public int NotReady;
        public int Failures;

        public Worker(Steps steps, string retryDelay = "10") : base(NullLoggerFactory.Instance)
        {
            Steps = steps;
            // The retry delay is a parameter, so one test can pass 60000 and make the retry too
            // late to come on its own.
            StartDelay = new FixedDelayAlgorithm(new FixedDelaySettings { Delay = "10" });
            RetryDelay = new FixedDelayAlgorithm(new FixedDelaySettings { Delay = retryDelay });
        }

        protected override bool IsEnabled => Enabled;

        protected override Task<bool> CanStartAsync(CancellationToken cancellationToken = default)
        {
            // NotReady-- compares and then decrements, so NotReady 1 gives one refusal and then
            // true.
            if (NotReady-- <= 0) return Task.FromResult(true);
            Steps.Add("not ready");
            return Task.FromResult(false);
        }

        protected override Task OnStartAsync(CancellationToken cancellationToken)
        {
            AddDisposable(Steps.Disposable("cleanup"));
            if (Failures-- > 0)
            {
                Steps.Add("fail");
                throw new InvalidOperationException("start fails");
            }
            Steps.Add("start");
            return Task.CompletedTask;
        }

        protected override Task OnStopAsync()
        {
            Steps.Add("stop");
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Worker_StartsAndWorksUntilStopped_ThenCleansUpAndStops()
    {
        var steps = new Steps();
        var worker = new Worker(steps);
        var started = new List<bool>();
        using var subscription = worker.IsStartedObservable.Subscribe(started.Add);
        using var cancellation = new CancellationTokenSource();
        var run = worker.RunAsync(cancellation.Token);

        await worker.IsStarted.WaitAsync().WaitAsync(Steps.Wait);
        await StopAsync(cancellation, run);

        Assert.Equal(["start", "cleanup", "stop"], steps.ToArray());
        // IsStartedObservable reports true at the start and false at the stop, in that order.
        Assert.Equal([true, false], started);
        Assert.False(worker.IsStarted.IsSet);
    }

    [Fact]
    public async Task Worker_Restart_StartsAgainWithoutStopping()
    {
        var steps = new Steps();
        var worker = new Worker(steps);
        using var cancellation = new CancellationTokenSource();
        var run = worker.RunAsync(cancellation.Token);

        await steps.UntilCount("start", 1);
        worker.Restart();
        await steps.UntilCount("start", 2);

        // Restart cleans up the first start's disposable and starts again, with no stop step in
        // between.
        Assert.Equal(["start", "cleanup", "start"], steps.ToArray());
        Assert.True(worker.IsStarted.IsSet);
        await StopAsync(cancellation, run);
    }

    [Fact]
    public async Task Worker_WaitsWhileDisabledForARestart_ThenWhileNotReady_AndCleansUpAFailedStartBeforeRetrying()
    {
        var steps = new Steps();
        var worker = new Worker(steps) { Enabled = false, NotReady = 1, Failures = 1 };
        using var cancellation = new CancellationTokenSource();
        var run = worker.RunAsync(cancellation.Token);

        await Task.Delay(100);
        // While disabled, the worker records nothing, not even a readiness check, until it is
        // enabled and restarted.
        Assert.Empty(steps.ToArray());

        worker.Enabled = true;
        worker.Restart();
        await steps.UntilCount("start", 1);

        // One refusal from CanStartAsync, then a failed start whose disposable this worker cleans
        // up before retrying, then the start.
        Assert.Equal(["not ready", "fail", "cleanup", "start"], steps.ToArray());
        await StopAsync(cancellation, run);
    }

    [Fact]
    public async Task Worker_RestartDuringTheRetryDelayOfAFailedStart_StartsAgain()
    {
        var steps = new Steps();
        var worker = new Worker(steps, retryDelay: "60000") { Failures = 1 };
        using var cancellation = new CancellationTokenSource();
        var run = worker.RunAsync(cancellation.Token);

        // The cleanup marks the failed start, and the 50 ms wait puts the restart inside the long
        // retry delay. The start can then come only from Restart.
        await steps.UntilCount("cleanup", 1);
        await Task.Delay(50);
        worker.Restart();
        await steps.UntilCount("start", 1);
        await StopAsync(cancellation, run);
    }

    private class Command(Steps steps) : ModuleTaskWithCommand(NullLoggerFactory.Instance)
    {
        private int Runs;

        // The third run asks to run again after 10 ms; the others wait for Run().
        protected override Task<TimeSpan?> OnRunAsync(CancellationToken cancellationToken)
        {
            steps.Add("run");
            // ++Runs increments first, so the third call returns 10 ms and every other call
            // returns null.
            return Task.FromResult(++Runs == 3 ? TimeSpan.FromMilliseconds(10) : (TimeSpan?)null);
        }
    }

    [Fact]
    public async Task Command_RunsAtStart_OnRun_AndAfterTheIntervalItReturns()
    {
        var steps = new Steps();
        var command = new Command(steps);
        using var cancellation = new CancellationTokenSource();
        var run = command.RunAsync(cancellation.Token);

        // The first run, then the one a Run() before the first wait would have asked for.
        await steps.UntilCount("run", 2);
        await Task.Delay(50);
        // The extra 50 ms shows that no third run comes without a Run().
        Assert.Equal(2, steps.Count("run"));

        command.Run();
        // Run() gives the third run, whose 10 ms answer brings a fourth. That one returns null, so
        // the count stays at 4.
        await steps.UntilCount("run", 4);
        await Task.Delay(50);
        Assert.Equal(4, steps.Count("run"));
        await StopAsync(cancellation, run);
    }

    private class Queue(Steps steps) : ModuleTaskWithQueue<string>(NullLoggerFactory.Instance)
    {
        /// <summary>
        /// Hands one or more items to the base queue in the given order.
        /// </summary>
        public void Enqueue(string item, params string[] items) => EnqueueItem(item, items);

        public void Reset() => ResetQueue();

        protected override Task OnProcessQueueItemAsync(string item, CancellationToken cancellationToken)
        {
            if (item == "bad") throw new InvalidOperationException("item fails");
            steps.Add(item);
            return Task.CompletedTask;
        }

        protected override Task OnProcessQueueResetAsync(CancellationToken cancellationToken)
        {
            steps.Add("reset");
            // Setting Timer arms OnTimerAsync after 10 ms, and the test checks that it runs once.
            Timer = TimeSpan.FromMilliseconds(10);
            return Task.CompletedTask;
        }

        protected override Task OnTimerAsync(CancellationToken cancellationToken)
        {
            steps.Add("timer");
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Queue_ProcessesItemsInOrder_AResetInItsPlace_AndTheTimerOnce()
    {
        var steps = new Steps();
        var queue = new Queue(steps);
        using var cancellation = new CancellationTokenSource();
        var run = queue.RunAsync(cancellation.Token);

        queue.Enqueue("a", "b");
        await steps.UntilCount("b", 1);
        queue.Reset();
        await steps.UntilCount("timer", 1);
        await Task.Delay(50);

        Assert.Equal(["a", "b", "reset", "timer"], steps.ToArray());
        await StopAsync(cancellation, run);
    }

    [Fact]
    public async Task Queue_KeepsTheItemsAfterAFailedItem_AndProcessesThemOnTheNextSignal()
    {
        var steps = new Steps();
        var queue = new Queue(steps);
        using var cancellation = new CancellationTokenSource();
        var run = queue.RunAsync(cancellation.Token);

        // The bad item throws. b, queued behind it, is kept, and the enqueue of c leads to
        // processing both.
        queue.Enqueue("bad", "b");
        await Task.Delay(50);
        queue.Enqueue("c");
        await steps.Until(s => s.Contains("b") && s.Contains("c"));
        await StopAsync(cancellation, run);
    }

    /// <summary>Idle durations handed out in turn (null once used up), each call and timer run a step.</summary>
    private sealed class TimerScript(Steps steps, params TimeSpan?[] durations)
    {
        /// <summary>
        /// The Queue copies the durations, so each GetIdleDurationAsync call takes the next one in
        /// order.
        /// </summary>
        private readonly Queue<TimeSpan?> Durations = new(durations);

        public Task<TimeSpan?> GetIdleDurationAsync()
        {
            steps.Add("idle");
            return Task.FromResult(Durations.TryDequeue(out var duration) ? duration : null);
        }

        public Task OnTimerAsync()
        {
            steps.Add("timer");
            return Task.CompletedTask;
        }
    }

    private class Timer(TimerScript script) : ModuleTaskWithTimer(NullLoggerFactory.Instance)
    {
        protected override Task<TimeSpan?> GetIdleDurationAsync(CancellationToken cancellationToken) => script.GetIdleDurationAsync();
        protected override Task OnTimerAsync(CancellationToken cancellationToken) => script.OnTimerAsync();
    }

    private class TimerAction(TimerScript script) : ModuleTaskWithTimerAction(NullLoggerFactory.Instance)
    {
        protected override Task<TimeSpan?> GetIdleDurationAsync(CancellationToken cancellationToken) => script.GetIdleDurationAsync();
        protected override Task OnTimerAsync(CancellationToken cancellationToken) => script.OnTimerAsync();
    }

    [Theory]
    [InlineData(nameof(Timer))]
    [InlineData(nameof(TimerAction))]
    public async Task Timer_RunsAfterTheIdleDuration_WaitsWithoutOne_AndRecalculatesOnRequest(string kind)
    {
        var steps = new Steps();
        // Durations of 10, 10, null and 10 ms drive the expected trace.
        var script = new TimerScript(steps, TimeSpan.FromMilliseconds(10), TimeSpan.FromMilliseconds(10), null, TimeSpan.FromMilliseconds(10));
        ModuleTaskWithWorker task = kind == nameof(Timer) ? new Timer(script) : new TimerAction(script);
        using var cancellation = new CancellationTokenSource();
        var run = task.RunAsync(cancellation.Token);

        // The first wait returns at once (the event starts set), so the first duration is recalculated.
        await steps.Until(s => s.Count(x => x == "idle") == 3);
        await Task.Delay(50);
        // The first duration is dropped for a second idle call, the second expires into a timer
        // run, and the third, null, leaves the task waiting.
        Assert.Equal(["idle", "idle", "timer", "idle"], steps.ToArray());

        // The two classes are reached separately, each through its own RecalculateTimer.
        if (task is ModuleTaskWithTimer timer) timer.RecalculateTimer(); else ((ModuleTaskWithTimerAction)task).RecalculateTimer();
        await steps.Until(s => s.Count(x => x == "idle") == 5);
        // The recalculation takes the fourth duration, 10 ms, which fires the timer. The next idle
        // call gets null because the script is used up.
        Assert.Equal(["idle", "idle", "timer", "idle", "idle", "timer", "idle"], steps.ToArray());
        await StopAsync(cancellation, run);
    }

    private static async Task StartedAsync(ModuleTaskDispatcher dispatcher)
    {
        // Work handed in before the dispatcher's loop runs is cancelled.
        while (true)
        {
            try
            {
                // An empty delegate probes the loop, retried every 10 ms until it is accepted.
                await dispatcher.RunAsync(() => { });
                return;
            }
            catch (OperationCanceledException)
            {
                await Task.Delay(10);
            }
        }
    }

    [Fact]
    public async Task Dispatcher_RunsWorkOneAtATimeInOrder_AndHandsBackResultsAndFailures()
    {
        var steps = new Steps();
        var dispatcher = new ModuleTaskDispatcher(NullLoggerFactory.Instance);
        using var cancellation = new CancellationTokenSource();
        var run = dispatcher.RunAsync(cancellation.Token);
        await StartedAsync(dispatcher).WaitAsync(Steps.Wait);

        // Three pieces of work handed in together run one after another: each leaves before the
        // next enters, despite the 20 ms await inside.
        await Task.WhenAll(Enumerable.Range(1, 3).Select(i => dispatcher.RunAsync(async () =>
        {
            steps.Add($"enter {i}");
            await Task.Delay(20);
            steps.Add($"leave {i}");
        })));
        // The delegate's exception comes back to the caller from RunAsync.
        await Assert.ThrowsAsync<InvalidOperationException>(() => dispatcher.RunAsync(async () =>
        {
            await Task.Yield();
            throw new InvalidOperationException("fails");
        }));

        Assert.Equal(["enter 1", "leave 1", "enter 2", "leave 2", "enter 3", "leave 3"], steps.ToArray());
        // A delegate that returns a value hands it back through RunAsync.
        Assert.Equal(42, await dispatcher.RunAsync(() => 42));
        await StopAsync(cancellation, run);
    }

    [Fact]
    public async Task Dispatcher_CancelsWorkHandedInWhileItIsNotRunning()
    {
        var dispatcher = new ModuleTaskDispatcher(NullLoggerFactory.Instance);
        var ran = false;

        // No RunAsync(token) loop was started for this dispatcher, so the work is cancelled
        // without running.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => dispatcher.RunAsync(() => { ran = true; }));
        Assert.False(ran);
    }
}
