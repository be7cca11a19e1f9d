/*
 * Tests worker background tasks of three kinds. One is a timed worker whose next run is kept
 * between a minimum and a maximum delay. Another is a queue worker that runs with every item
 * queued since its last run. The third resolves its step in a new service scope for the start and
 * for each run. Hosts come from Hosts.Create with ExitWhenDone and the platform services module,
 * so each host ends once its worker closes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Hosting;
using Platform.Models;

namespace Hosting.Tests;

public class WorkerTests
{
    private static IHost Build(Action<IServiceCollection> services)
        => Hosts.Create(Hosts.ExitWhenDone(), services)
            .ConfigureServices((c, s) => Platform.Services.Module.ConfigureServices(s, c.Configuration))
            .BuildPlatform();

    /// <summary>Runs three times; each run asks for the next one after Next.</summary>
    private class Ticker : WorkerBackgroundTask
    {
        /// <summary>
        /// Elapsed time at each run, taken from the moment passed in; the test checks the gaps
        /// between consecutive entries.
        /// </summary>
        public readonly List<TimeSpan> Runs = new();
        private readonly TimeSpan Next;

        public Ticker(TimeSpan next, TimeSpan? minimum, TimeSpan? maximum)
        {
            Next = next;
            MinimumDelay = minimum;
            MaximumDelay = maximum;
        }

        protected override Task<TimeSpan?> OnRunAsync(ApplicationMoment now, CancellationToken cancellationToken)
        {
            Runs.Add(now.Elapsed);
            // Asks for the next run after Next twice, then closes on the third run and asks for
            // none.
            if (Runs.Count < 3)
                return Task.FromResult<TimeSpan?>(Next);
            Close();
            return Task.FromResult<TimeSpan?>(null);
        }
    }

    /// <summary>
    /// A 40 ms request with no limits gives 40 ms; a 0 ms request is raised to the 60 ms minimum; a
    /// one-hour request is capped at the 30 ms maximum.
    /// </summary>
    [Theory]
    [InlineData(40, null, null, 40)]
    [InlineData(0, 60, null, 60)]
    [InlineData(3_600_000, null, 30, 30)]
    public async Task WorkerBackgroundTask_SchedulesTheNextRun_WithinTheMinimumAndMaximumDelay(int nextMs, int? minimumMs, int? maximumMs, int gapMs)
    {
        var ticker = new Ticker(TimeSpan.FromMilliseconds(nextMs), Ms(minimumMs), Ms(maximumMs));
        var host = Build(s => s.AddSingleton<IBackgroundTask>(ticker));

        Assert.Equal(0, await host.RunPlatformAsync().WaitAsync(Hosts.Wait));

        Assert.Equal(3, ticker.Runs.Count);
        // Pairs each run with the one after it; the upper bound allows up to a second of delay
        // beyond the expected gap.
        foreach (var (before, after) in ticker.Runs.Zip(ticker.Runs.Skip(1)))
        {
            // The wait's timer and the moment's clock tick apart by a fraction of a millisecond.
            Assert.InRange(after - before, TimeSpan.FromMilliseconds(gapMs - 1), TimeSpan.FromMilliseconds(gapMs + 1000));
        }
    }

    /// <summary>
    /// Turns a nullable number of milliseconds into a nullable TimeSpan and keeps null, so that
    /// limit stays unset.
    /// </summary>
    private static TimeSpan? Ms(int? value) => value is { } ms ? TimeSpan.FromMilliseconds(ms) : null;

    /// <summary>Starts idle; each run takes what is queued.</summary>
    private class Batcher(Steps steps) : WorkerBackgroundTask<string>
    {
        public readonly TaskCompletionSource Ran = new();

        /// <summary>
        /// Returning null from the start schedules no run, so the worker stays idle until something
        /// is scheduled.
        /// </summary>
        protected override Task<TimeSpan?> OnStartAsync(ApplicationMoment now, CancellationToken cancellationToken)
            => Task.FromResult<TimeSpan?>(null);

        protected override Task<TimeSpan?> OnRunAsync(ApplicationMoment now, CancellationToken cancellationToken)
        {
            // Takes every item queued so far as one batch.
            var items = Dequeue();
            steps.Add(string.Join(",", items));
            // Closing on "last" ends the worker, which lets the host exit.
            if (items.Contains("last"))
                Close();
            Ran.TrySetResult();
            return Task.FromResult<TimeSpan?>(null);
        }
    }

    [Fact]
    public async Task WorkerBackgroundTaskOfItems_RunsWhenScheduled_WithEverythingQueuedSince()
    {
        var steps = new Steps();
        var batcher = new Batcher(steps);
        var host = Build(s => s.AddSingleton<IBackgroundTask>(batcher));

        var run = host.RunPlatformAsync();
        // Waits until the worker has started, so the items below go to a running worker.
        await batcher.IsStarted.WaitAsync().WaitAsync(Hosts.Wait);
        // Enqueue only adds items, while Schedule adds its item and triggers a run, so the first
        // run is expected to see "a,b,c,d".
        batcher.Enqueue("a");
        batcher.Enqueue(["b", "c"]);
        batcher.Schedule("d");
        await batcher.Ran.Task.WaitAsync(Hosts.Wait);
        // Items scheduled with a delay run together after 20 ms, and "last" closes the worker.
        batcher.Schedule(["e", "last"], TimeSpan.FromMilliseconds(20));

        Assert.Equal(0, await run.WaitAsync(Hosts.Wait));
        Assert.Equal(["a,b,c,d", "e,last"], steps);
    }

    /// <summary>A batcher whose run honours its token.</summary>
    private class CancellableBatcher(Steps steps) : Batcher(steps)
    {
        protected override Task<TimeSpan?> OnRunAsync(ApplicationMoment now, CancellationToken cancellationToken)
        {
            // Stops a run whose token is already cancelled before it takes any items.
            cancellationToken.ThrowIfCancellationRequested();
            return base.OnRunAsync(now, cancellationToken);
        }
    }

    [Fact]
    public async Task WorkerBackgroundTaskOfItems_RunsAgainAfterCancelQueue()
    {
        var steps = new Steps();
        var batcher = new CancellableBatcher(steps);
        var host = Build(s => s.AddSingleton<IBackgroundTask>(batcher));

        var run = host.RunPlatformAsync();
        await batcher.IsStarted.WaitAsync().WaitAsync(Hosts.Wait);
        batcher.Schedule("dropped", TimeSpan.FromMinutes(1));
        // The test expects CancelQueue to drop "dropped" along with its pending one-minute run, so
        // the next Schedule runs with only "last".
        batcher.CancelQueue();
        batcher.Schedule("last");

        Assert.Equal(0, await run.WaitAsync(Hosts.Wait));
        Assert.Equal(["last"], steps);
    }

    private class Scoped : WorkerBackgroundTask<Scoped, ScopedStep>
    {
    }

    /// <summary>Resolved in a new scope for the start and for each run.</summary>
    private class ScopedStep : IWorkerTask<Scoped, ScopedStep>, IDisposable
    {
        private readonly Steps Steps;
        private readonly int Id;

        public ScopedStep(Steps steps)
        {
            Steps = steps;
            // Each instance takes the next number from the shared counter, so the number shows
            // which scope created it.
            Id = Interlocked.Increment(ref steps.Created);
        }

        public Task<TimeSpan?> StartAsync(DateTimeOffset now, Scoped host, CancellationToken cancellationToken)
        {
            Steps.Add($"start {Id}");
            // Zero asks for the first run straight away.
            return Task.FromResult<TimeSpan?>(TimeSpan.Zero);
        }

        public Task<TimeSpan?> RunAsync(DateTimeOffset now, Scoped host, CancellationToken cancellationToken)
        {
            Steps.Add($"run {Id}");
            if (Id == 3)
                host.Close();
            // Instance 2 asks for another run after 10 ms; instance 3 closes the worker, so its
            // run is the last one.
            return Task.FromResult<TimeSpan?>(Id == 2 ? TimeSpan.FromMilliseconds(10) : null);
        }

        public void Dispose() => Steps.Add($"dispose {Id}");
    }

    [Fact]
    public async Task WorkerBackgroundTaskWithScopedTask_ResolvesTheTaskInANewScopeEachTime()
    {
        var steps = new Steps();
        // ScopedStep is scoped, so each new scope creates a new instance, while Steps is a
        // singleton, so all instances share one counter.
        var host = Build(s => s.AddSingleton(steps).AddScoped<ScopedStep>().AddSingleton<IBackgroundTask, Scoped>());

        Assert.Equal(0, await host.RunPlatformAsync().WaitAsync(Hosts.Wait));
        // Instance 1 starts and is disposed, then each run gets a new instance, 2 and then 3,
        // which is disposed when its run ends.
        Assert.Equal(["start 1", "dispose 1", "run 2", "dispose 2", "run 3", "dispose 3"], steps);
    }
}
