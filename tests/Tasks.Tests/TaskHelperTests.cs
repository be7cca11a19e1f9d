/*
 * Exercises the task helpers of Platform.Tasks: an async queue, retry and repeating loops, timers,
 * task extensions, a command timer and trigger, a limited scheduler, observable bridges and stream
 * throttles. Short marks what must or must not happen soon, and Wait limits every await that
 * should succeed. The local Burst stream yields a first group of items, pauses, yields a second
 * group and then stays silent until cancelled.
 */
using Platform.Tasks;
using System.Diagnostics;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;

namespace Tasks.Tests;

public class TaskHelperTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);

    /// <summary>
    /// Polls every 5 ms and fails the test once Wait has passed without the condition holding; it
    /// is used where the exact moment depends on a timer.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        var watch = Stopwatch.StartNew();
        while (!condition())
        {
            Assert.True(watch.Elapsed < Wait, "condition not reached");
            await Task.Delay(5);
        }
    }

    [Fact]
    public async Task AsyncQueue_KeepsOrder_DequeueWaitsForAnItem_AndTimesOut()
    {
        using var queue = new AsyncQueue<int>();
        // A dequeue on an empty queue waits until an item is enqueued, then receives the first
        // one, 1.
        var waiting = queue.DequeueAsync();
        await Task.Delay(Short);
        Assert.False(waiting.IsCompleted);

        queue.Enqueue(1);
        queue.Enqueue(2);
        queue.Enqueue(3);
        Assert.Equal(1, await waiting.WaitAsync(Wait));
        // PeekAsync returns 2 without removing it, since the enumeration below still yields 2 and
        // 3.
        Assert.Equal(2, await queue.PeekAsync());
        var rest = new List<int>();
        await foreach (var item in queue.ToAsyncEnumerable(CancellationToken.None))
        {
            rest.Add(item);
            if (rest.Count == 2)
                break;
        }
        Assert.Equal(new[] { 2, 3 }, rest);

        var timedOut = queue.DequeueAsync(Short);
        // WhenAny against the Wait delay shows the timed dequeue ends on its own before it is
        // awaited for its TimeoutException.
        Assert.Same(timedOut, await Task.WhenAny(timedOut, Task.Delay(Wait)));
        await Assert.ThrowsAsync<TimeoutException>(() => timedOut);
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => queue.DequeueAsync(new CancellationTokenSource(Short).Token));
    }

    [Fact]
    public async Task RetryTask_RetriesWithDoublingCappedDelay_LoggingARepeatedErrorOnce()
    {
        var attempts = new List<TimeSpan>();
        var errors = 0;
        var recoveries = 0;
        var cleanups = 0;
        var watch = Stopwatch.StartNew();
        // The first five calls throw and the sixth succeeds, so six attempts have five waits
        // between them.
        await RetryTask.RetryAsync(() =>
        {
            attempts.Add(watch.Elapsed);
            if (attempts.Count < 6)
                throw new IOException("offline");
            return Task.CompletedTask;
        }, new RetryTaskSettings
        {
            MinimumDelay = TimeSpan.FromMilliseconds(20),
            MaximumDelay = TimeSpan.FromMilliseconds(40),
            ErrorLogger = ex => errors++,
            RecoveryLogger = () => recoveries++,
            Cleanup = () => { cleanups++; throw new InvalidOperationException("ignored"); },
        });

        Assert.Equal(6, attempts.Count);
        var gaps = attempts.Zip(attempts.Skip(1), (a, b) => (b - a).TotalMilliseconds).ToArray();
        // With a 20 ms minimum the first gap is about 20 ms. Every later gap is at least 40 ms,
        // because one doubling reaches the 40 ms cap and it is then held.
        Assert.True(gaps[0] >= 15 && gaps.Skip(1).All(g => g >= 35), string.Join(", ", gaps));
        // Capped at 40 ms the last three waits take about 120 ms; doubling on would take 560 ms.
        Assert.True(gaps.Skip(2).Sum() < 300, string.Join(", ", gaps));
        // The five failures carry the same error and log it once, the success logs one recovery,
        // and Cleanup runs once per failure even though it throws.
        Assert.Equal((1, 1, 5), (errors, recoveries, cleanups));

        // With null settings, a call that always throws keeps being retried until the token
        // cancels it.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RetryTask.RetryAsync(() => throw new IOException(), null, new CancellationTokenSource(Short).Token));
    }

    [Fact]
    public async Task RepeatingTask_LoopsUntilCancelled_RestartingAndRecoveringOnce()
    {
        var log = new List<string>();
        var passes = 0;
        using var cancel = new CancellationTokenSource();
        var settings = new RepeatingTaskSettings
        {
            RetryDelay = TimeSpan.FromMilliseconds(5),
            StartedLogger = () => log.Add("started"),
            StoppedLogger = () => log.Add("stopped"),
            RestartLogger = ex => log.Add("restart"),
            ErrorLogger = ex => log.Add("error " + ex.Message),
            RecoveryLogger = () => log.Add("recovered"),
            PrepareTask = () => { log.Add("prepare"); return Task.CompletedTask; },
            CleanupTask = () => { log.Add("cleanup"); return Task.CompletedTask; },
            WorkerTask = () =>
            {
                // Pass 1 asks for a restart, passes 2 and 3 fail, passes 4 to 6 succeed, and pass
                // 6 cancels the loop from inside.
                passes++;
                if (passes == 1)
                    throw new TaskRestartException();
                if (passes is 2 or 3)
                    throw new InvalidOperationException("fail");
                if (passes == 6)
                    cancel.Cancel();
                return Task.CompletedTask;
            },
        };

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => RepeatingTask.LoopAsync(settings, cancel.Token));

        // A restart logs restart before cleanup, while a failure runs cleanup before its error.
        // The repeated failure shows only cleanup, the first success logs recovered, and later
        // passes only prepare. Cancellation ends with cleanup and stopped.
        Assert.Equal(new[]
        {
            "started",
            "prepare", "restart", "cleanup",
            "prepare", "cleanup", "error fail",
            "prepare", "cleanup",
            "prepare", "recovered",
            "prepare",
            "prepare",
            "cleanup", "stopped",
        }, log);
    }

    [Fact]
    public async Task TimeoutTimer_FiresOnce_UnlessDisposed_AndTakesSpansPastTheTimerLimit()
    {
        var fired = new TaskCompletionSource();
        using (new TimeoutTimer(() => fired.SetResult(), Short))
            await fired.Task.WaitAsync(Wait);

        var late = false;
        using (new TimeoutTimer(() => late = true, Short)) { }
        // 30.5 days is more than int.MaxValue milliseconds (about 24.8 days), and the timer must
        // accept it; disposing before either delay ends keeps late false.
        using (new TimeoutTimer(() => late = true, TimeSpan.FromDays(30.5))) { }
        await Task.Delay(3 * Short);
        Assert.False(late);
    }

    [Fact]
    public async Task TaskExtensions_WithCancellationAndWithTimeout()
    {
        var never = new TaskCompletionSource<int>().Task;
        await Assert.ThrowsAsync<OperationCanceledException>(() => never.WithCancellation(new CancellationTokenSource(Short).Token));
        await Assert.ThrowsAsync<OperationCanceledException>(() => ((Task)never).WithCancellation(new CancellationTokenSource(Short).Token));
        Assert.Equal(5, await Task.FromResult(5).WithCancellation(CancellationToken.None));

        await Assert.ThrowsAsync<TimeoutException>(() => never.WithTimeout(Short));
        Assert.Equal(6, await Task.FromResult(6).WithTimeout(Wait));
        // The plain-Task WithTimeout returns false on timeout, while the generic one throws
        // TimeoutException.
        Assert.False(await ((Task)never).WithTimeout(Short));
        Assert.True(await Task.CompletedTask.WithTimeout(Wait));
    }

    [Fact]
    public void TaskCompletionSource_CompletesOnce()
    {
        var tcs = new TaskCompletionSource();
        // TrySetComplete succeeds only the first time, and SetComplete throws once the task is
        // done.
        Assert.True(tcs.TrySetComplete());
        Assert.False(tcs.TrySetComplete());
        Assert.Throws<InvalidOperationException>(() => tcs.SetComplete());
        Assert.True(tcs.Task.IsCompletedSuccessfully);
    }

    [Fact]
    public async Task CommandTimer_RestartsOnEachSet_RepeatsAfterTheDelay_AndStops()
    {
        var timer = new AsyncCommandTimer();
        using var cancel = new CancellationTokenSource();
        var loop = timer.RunAsync(cancel.Token);
        var runs = 0;
        // Five SetTimer calls 10 ms apart each restart the 500 ms delay, so nothing runs during
        // the loop's roughly 50 ms.
        for (var i = 0; i < 5; i++)
        {
            timer.SetTimer(TimeSpan.FromMilliseconds(500), () => Interlocked.Increment(ref runs));
            await Task.Delay(10);
        }
        Assert.Equal(0, runs);

        await Eventually(() => Volatile.Read(ref runs) >= 2);
        timer.StopTimer();
        var stopped = Volatile.Read(ref runs);
        await Task.Delay(150);
        // The range allows one more run after StopTimer, so a run racing the stop does not fail
        // the test.
        Assert.InRange(runs, stopped, stopped + 1);

        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }

    [Fact]
    public async Task CommandTrigger_CoalescesTriggersDuringARun_IntoOneMoreRun()
    {
        var release = new TaskCompletionSource();
        var started = new SemaphoreSlim(0);
        var runs = 0;
        // Each run counts itself, signals started, then blocks on release, so the later triggers
        // arrive mid-run.
        var trigger = new AsyncCommandTrigger(async ct =>
        {
            Interlocked.Increment(ref runs);
            started.Release();
            await release.Task;
        });
        using var cancel = new CancellationTokenSource();
        var loop = trigger.RunAsync(cancel.Token);

        trigger.Trigger();
        Assert.True(await started.WaitAsync(Wait));
        // Three triggers during the run collapse into one follow-up run, so runs ends at 2.
        trigger.Trigger();
        trigger.Trigger();
        trigger.Trigger();
        release.SetResult();
        Assert.True(await started.WaitAsync(Wait));
        await Task.Delay(Short);
        Assert.Equal(2, runs);

        cancel.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => loop);
    }

    [Fact]
    public async Task LimitedConcurrencyScheduler_RunsAtMostItsLimitAtOnce()
    {
        var factory = new TaskFactory(new LimitedConcurrencyTaskScheduler(2));
        int running = 0, peak = 0;
        var tasks = Enumerable.Range(0, 8).Select(_ => factory.StartNew(() =>
        {
            var now = Interlocked.Increment(ref running);
            lock (factory)
                peak = Math.Max(peak, now);
            // Stays until a second task runs beside it (or a second has passed), so the peak does not
            // hang on thread timing.
            SpinWait.SpinUntil(() => Volatile.Read(ref running) >= 2, 1000);
            Interlocked.Decrement(ref running);
        })).ToArray();

        await Task.WhenAll(tasks).WaitAsync(Wait);
        // A peak of exactly 2 shows the limit is reached but never exceeded by the eight tasks.
        Assert.Equal(2, peak);
    }

    [Fact]
    public async Task ObservableStream_YieldsItems_ThenEndsOrFails()
    {
        var subject = new Subject<int>();
        // Values pushed before enumeration starts are kept and yielded in order, and OnCompleted
        // then ends the stream.
        using var stream = subject.ToAsyncEnumerableStream();
        subject.OnNext(1);
        subject.OnNext(2);
        subject.OnCompleted();
        var items = new List<int>();
        await foreach (var item in stream)
            items.Add(item);
        Assert.Equal(new[] { 1, 2 }, items);

        var failing = new Subject<int>();
        using var failed = failing.ToAsyncEnumerableStream();
        failing.OnError(new InvalidDataException());
        await Assert.ThrowsAsync<InvalidDataException>(async () => { await foreach (var _ in failed) { } });

        using var silent = new Subject<int>().ToAsyncEnumerableStream();
        // A subject that never emits ends the enumeration with TimeoutException once ReadTimeout
        // passes.
        silent.ReadTimeout = Short;
        await Assert.ThrowsAsync<TimeoutException>(async () => { await foreach (var _ in silent) { } });
    }

    [Fact]
    public async Task ObservableWaitFor_EndsWhenTheConditionHolds_OrTimesOut()
    {
        var state = 0;
        var changes = new Subject<int>();
        // The wait stays open after the value 1 while state is 1, and ends after state becomes 2
        // and another value is emitted.
        var waiting = changes.WaitForAsync(() => state == 2, Wait, CancellationToken.None);
        state = 1;
        changes.OnNext(1);
        Assert.False(waiting.IsCompleted);
        state = 2;
        changes.OnNext(2);
        await waiting.WaitAsync(Wait);

        await Assert.ThrowsAsync<TimeoutException>(() => changes.WaitForAsync(() => false, Short, CancellationToken.None));
    }

    /// <summary>
    /// Yields first, waits 10 ms, yields later, then waits without end until cancelled, so a
    /// consumer sees two bursts followed by silence.
    /// </summary>
    private static async IAsyncEnumerable<int> Burst(int[] first, int[] later, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var item in first)
            yield return item;
        await Task.Delay(10, cancellationToken);
        foreach (var item in later)
            yield return item;
        await Task.Delay(Timeout.Infinite, cancellationToken);
    }

    [Fact]
    public async Task StreamWithTimeout_ThrowsWhenTheNextItemIsLate()
    {
        var seen = new List<int>();
        await Assert.ThrowsAsync<TimeoutException>(async () =>
        {
            // Items 1 and 2 arrive well within 100 ms, then the stream goes silent and the timeout
            // throws.
            await foreach (var item in Burst(new[] { 1 }, new[] { 2 }).WithTimeout(TimeSpan.FromMilliseconds(100)))
                seen.Add(item);
        });
        Assert.Equal(new[] { 1, 2 }, seen);
    }

    [Fact]
    public async Task Throttles_BatchItemsPerWindow()
    {
        using var cancel = new CancellationTokenSource();
        var window = TimeSpan.FromMilliseconds(100);

        // EagerThrottle passes the first item on at once as its own batch, then groups 2 and 3
        // from the next window.
        await using var eager = Burst(new[] { 1 }, new[] { 2, 3 }, cancel.Token).EagerThrottle(window, cancel.Token).GetAsyncEnumerator();
        Assert.True(await eager.MoveNextAsync());
        Assert.Equal(new[] { 1 }, eager.Current);
        Assert.True(await eager.MoveNextAsync());
        Assert.Equal(new[] { 2, 3 }, eager.Current);

        // LazyThrottle waits out the window first, so all three items, spread over about 10 ms,
        // fall into one batch.
        await using var lazy = Burst(new[] { 1 }, new[] { 2, 3 }, cancel.Token).LazyThrottle(window, cancel.Token).GetAsyncEnumerator();
        Assert.True(await lazy.MoveNextAsync());
        Assert.Equal(new[] { 1, 2, 3 }, lazy.Current);
        cancel.Cancel();
    }

    [Fact]
    public async Task Throttles_EndWithTheSource_AfterItsLastBatch()
    {
        // Unlike Burst, this source ends, so both throttles must finish after emitting their last
        // batch.
        static async IAsyncEnumerable<int> Items()
        {
            yield return 1;
            await Task.Yield();
            yield return 2;
            yield return 3;
        }
        static async Task<List<List<int>>> All(IAsyncEnumerable<List<int>> batches)
        {
            var all = new List<List<int>>();
            await foreach (var batch in batches)
                all.Add(batch);
            return all;
        }
        var window = TimeSpan.FromMilliseconds(100);

        var eager = await All(Items().EagerThrottle(window, CancellationToken.None)).WaitAsync(Wait);
        var lazy = await All(Items().LazyThrottle(window, CancellationToken.None)).WaitAsync(Wait);

        // The Task.Yield after 1 lets eager emit [1] alone and then [2, 3], while lazy collects
        // all three in one window.
        Assert.Equal(new[] { new List<int> { 1 }, new List<int> { 2, 3 } }, eager);
        Assert.Equal(new[] { new List<int> { 1, 2, 3 } }, lazy);
    }

    [Fact]
    public async Task AsyncQueue_AWaitingPeek_LeavesTheItemToAWaitingDequeue()
    {
        using var queue = new AsyncQueue<int>();
        // A waiting peek and a waiting dequeue both receive the single enqueued item, so the peek
        // must not consume it.
        var peeking = queue.PeekAsync();
        var dequeuing = queue.DequeueAsync();

        queue.Enqueue(1);

        Assert.Equal(1, await peeking.WaitAsync(Wait));
        Assert.Equal(1, await dequeuing.WaitAsync(Wait));
    }
}
