/*
 * Tests the signal service and its helpers over a container built from the Platform.Services and
 * Platform.Signals registrations. Build also registers one Handler object as both the sync and the
 * async Ping handler, plus a Dual handler. Every handler appends a prefixed entry to Log, so each
 * test checks the delivery order by comparing the log. The expected logs show that a sync Raise
 * reaches only sync handlers and RaiseAsync only async ones. Subscriptions, weak handlers, waits,
 * queues and streams each attach to the same service.
 */
using System.Runtime.CompilerServices;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.Events;
using Platform.Logging;
using Platform.Signals;
using Platform.Signals.Services;

namespace Signals.Tests;

public record Ping(int Value);

public class SignalTests
{
    /// <summary>
    /// xUnit creates a new instance of the test class for each test, so each test starts with an
    /// empty log.
    /// </summary>
    private readonly List<string> Log = new();

    /// <summary>
    /// A single object serves both handler interfaces, and its two prefixes show which raise path
    /// ran it.
    /// </summary>
    private sealed class Handler(List<string> log) : ISignalHandler<Ping>, IAsyncSignalHandler<Ping>
    {
        public void OnSignal(object sender, Ping signal) => log.Add("handler " + signal.Value);
        public Task OnSignalAsync(object sender, Ping signal, CancellationToken cancellationToken) { log.Add("async handler " + signal.Value); return Task.CompletedTask; }
    }

    private sealed class Dual(List<string> log) : IDualSignalHandler<Ping>
    {
        public void OnSignal(object sender, Ping signal) => log.Add("dual " + signal.Value);
        public Task OnSignalAsync(object sender, Ping signal, CancellationToken cancellationToken) { log.Add("async dual " + signal.Value); return Task.CompletedTask; }
    }

    /// <summary>
    /// Has plain methods with no handler interface, used as weak and added delegates. Keeping it
    /// alive or letting it go decides whether its weak handlers still run.
    /// </summary>
    private sealed class Target(List<string> log)
    {
        public void On(object? sender, Ping e) => log.Add("weak " + e.Value);
        public Task OnAsync(object? sender, Ping e, CancellationToken cancellationToken) { log.Add("async weak " + e.Value); return Task.CompletedTask; }
    }

    private ServiceProvider Build()
    {
        var services = new ServiceCollection().AddLogging();
        // This open generic registration makes any IBulkLogger<T> resolve to BulkLogger<T>.
        services.AddSingleton(typeof(IBulkLogger<>), typeof(BulkLogger<>));
        Platform.Services.Module.ConfigureServices(services, new ConfigurationBuilder().Build());
        Platform.Signals.Module.ConfigureServices(services);
        var handler = new Handler(Log);
        // The same Handler instance is registered under both interfaces, so sync and async raises
        // reach one object.
        services.AddSingleton<ISignalHandler<Ping>>(handler).AddSingleton<IAsyncSignalHandler<Ping>>(handler).AddSingleton<IDualSignalHandler<Ping>>(new Dual(Log));
        return services.BuildServiceProvider();
    }

    [Fact]
    public void Raise_RunsCallbacksThenHandlersThenDualThenWeak()
    {
        var signals = Build().GetRequiredService<ISignalService>();
        var target = new Target(Log);
        signals.AddWeakHandler<Ping>(target.On);
        // The async delegate is added here, yet the expected log has no "async weak" entry,
        // because a sync Raise skips async handlers.
        signals.AddHandler<Ping>(target.OnAsync);

        // The subscription is disposed right after the first raise, so "callback" appears only for
        // Ping 1.
        using (signals.Subscribe<Ping>((s, e) => Log.Add("callback " + e.Value)))
            signals.Raise(this, new Ping(1));
        signals.Raise(this, new Ping(2));

        Assert.Equal(new[] { "callback 1", "handler 1", "dual 1", "weak 1", "handler 2", "dual 2", "weak 2" }, Log);
        // Keeps target reachable until this point, so its weak handler cannot be collected while
        // the raises run.
        GC.KeepAlive(target);
    }

    [Fact]
    public async Task RaiseAsync_RunsCallbacksThenHandlersThenDualThenWeak()
    {
        var signals = Build().GetRequiredService<ISignalService>();
        var target = new Target(Log);
        signals.AddWeakHandler<Ping>(target.OnAsync);
        // The sync delegate is added to the async path, and the expected log shows RaiseAsync
        // skipping it.
        signals.AddHandler<Ping>(target.On);

        using (signals.SubscribeAsync<Ping>((s, e, c) => { Log.Add("callback " + e.Value); return Task.CompletedTask; }))
            await signals.RaiseAsync(this, new Ping(1), default);
        await signals.RaiseAsync(this, new Ping(2), default);

        Assert.Equal(new[] { "callback 1", "async handler 1", "async dual 1", "async weak 1", "async handler 2", "async dual 2", "async weak 2" }, Log);
        GC.KeepAlive(target);
    }

    /// <summary>
    /// Without inlining, target exists only in this frame, so after the call returns nothing strong
    /// holds it and a collection can reclaim it.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private WeakReference AddCollectableTarget(ISignalService signals)
    {
        var target = new Target(Log);
        signals.AddWeakHandler<Ping>(target.On);
        signals.AddWeakHandler<Ping>(target.OnAsync);
        return new WeakReference(target);
    }

    [Fact]
    public async Task WeakHandlers_StopWithTheirTargetOrOnRemoval()
    {
        var signals = Build().GetRequiredService<ISignalService>();
        var reference = AddCollectableTarget(signals);
        var live = new Target(Log);
        signals.AddWeakHandler<Ping>(live.On);
        // Adding and then removing leaves nothing, so live's On fires only through kept below.
        signals.RemoveWeakHandler<Ping>(live.On);
        // The subscription is disposed at once, which is why the async raise logs no weak entry.
        signals.SubscribeWeakAsync<Ping>(live.OnAsync).Dispose();
        using var kept = signals.SubscribeWeak<Ping>(live.On);
        // The collect, wait for finalizers and collect again gives the unreferenced target every
        // chance to be reclaimed before the raises.
        GC.Collect();
        GC.WaitForPendingFinalizers();
        GC.Collect();

        signals.Raise(this, new Ping(1));
        await signals.RaiseAsync(this, new Ping(2), default);

        Assert.False(reference.IsAlive);
        // "weak 1" comes only from kept. The collected target adds nothing to either raise.
        Assert.Equal(new[] { "handler 1", "dual 1", "weak 1", "async handler 2", "async dual 2" }, Log);
        GC.KeepAlive(live);
    }

    [Fact]
    public async Task Waits_ReturnTheNextSignalOrTimeOut()
    {
        var signals = Build().GetRequiredService<ISignalService>();

        // Wait blocks its thread, so it runs on the thread pool and the test can bound it with
        // WhenAny.
        var timedOut = Task.Run(() => signals.Wait<Ping>(TimeSpan.FromMilliseconds(50)));
        Assert.Same(timedOut, await Task.WhenAny(timedOut, Task.Delay(5000)));
        await Assert.ThrowsAsync<TimeoutException>(() => timedOut);
        await Assert.ThrowsAsync<TimeoutException>(() => signals.WaitAsync<Ping>(TimeSpan.FromMilliseconds(50), default));
        using var cancellation = new CancellationTokenSource(50);
        // The source cancels after 50 ms, and the wait has no timeout of its own.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signals.WaitAsync<Ping>(cancellation.Token));

        var waiting = Task.Run(() => signals.Wait<Ping>(TimeSpan.FromSeconds(5)));
        // A raise made before the blocking wait subscribes would be lost, so the loop keeps
        // raising Ping 7 until the wait has caught one.
        while (!waiting.IsCompleted)
        {
            signals.Raise(this, new Ping(7));
            await Task.Delay(10);
        }
        var waitingAsync = signals.WaitAsync<Ping>(TimeSpan.FromSeconds(5), default);
        // Only one raise follows, so the test expects the wait to be in place as soon as WaitAsync
        // returns.
        await signals.RaiseAsync(this, new Ping(8), default);

        Assert.Equal(7, (await waiting).Value);
        Assert.Equal(8, (await waitingAsync).Value);
    }

    [Fact]
    public async Task ConditionWait_FinishesOnFirstCheckOrMatchingSignalElseTimesOutOrCancels()
    {
        // The cast reaches the WaitAsync overload that takes a condition callback with a typed
        // result.
        var signal = (AsyncSignal<Ping>)Build().GetRequiredService<ISignalFactory>().CreateAsyncSignal<Ping>();

        // The callback ignores the first check and values below 3. Trace: Pings 1 and 2 are
        // skipped, and Ping 3 sets 3 * 10 = 30.
        var waiting = signal.WaitAsync<int>(a => { if (!a.FirstCheck && a.Argument.Value >= 3) a.SetResult(a.Argument.Value * 10); return Task.CompletedTask; }, TimeSpan.FromSeconds(5), default);
        for (var i = 1; i <= 3; i++)
            await signal.RaiseAsync(this, new Ping(i), default);

        Assert.Equal(30, await waiting);
        // No raise happens here, yet the wait finishes with 1, which shows the callback runs once
        // before any signal arrives.
        Assert.Equal(1, await signal.WaitAsync<int>(a => { a.SetResult(1); return Task.CompletedTask; }, TimeSpan.FromSeconds(5), default));
        // The callback never sets a result, so only the 50 ms timeout can end this wait.
        await Assert.ThrowsAsync<TimeoutException>(() => signal.WaitAsync<int>(a => Task.CompletedTask, TimeSpan.FromMilliseconds(50), default));
        using var cancellation = new CancellationTokenSource();
        // With an infinite timeout, cancellation is the only way this wait can end.
        var cancelled = signal.WaitAsync<int>(a => Task.CompletedTask, Timeout.InfiniteTimeSpan, cancellation.Token);
        cancellation.Cancel();
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cancelled);
        // No raise happens, so the exception comes from the first check and reaches the waiter.
        await Assert.ThrowsAsync<InvalidOperationException>(() => signal.WaitAsync<int>(a => throw new InvalidOperationException(), TimeSpan.FromSeconds(5), default));
    }

    [Fact]
    public async Task QueuesAndStreams_DeliverSignalsInOrder()
    {
        var signals = Build().GetRequiredService<ISignalService>();
        using var queue = signals.SyncToQueue<Ping>();
        using var asyncQueue = signals.AsyncToQueue<Ping>();
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await using var stream = signals.ToAsyncEnumerable<Ping>(cancellation.Token).GetAsyncEnumerator();
        // The stream starts waiting before anything is raised, so the async raise of Ping 3 is
        // captured.
        var next = stream.MoveNextAsync();

        signals.Raise(this, new Ping(1));
        signals.Raise(this, new Ping(2));
        await signals.RaiseAsync(this, new Ping(3), default);

        // The sync queue holds only the Pings from Raise, and the async queue and the stream hold
        // only Ping 3 from RaiseAsync.
        Assert.Equal(new[] { 1, 2 }, new[] { await queue.Queue.DequeueAsync(cancellation.Token), await queue.Queue.DequeueAsync(cancellation.Token) }.Select(p => p.Value));
        Assert.Equal(3, (await asyncQueue.Queue.DequeueAsync(cancellation.Token)).Value);
        Assert.True(await next);
        Assert.Equal(3, stream.Current.Value);
    }

    [Fact]
    public void SignalHost_RaisesThroughTheHostProvider()
    {
        // SignalHost goes through the process-wide provider that is set here. The expected log
        // shows its added handler running before the container's handlers.
        ServiceHost.SetProvider(Build());
        SignalHost.AddHandler<Ping>((s, e) => Log.Add("host " + e.Value));

        SignalHost.Raise(this, new Ping(4));

        Assert.Equal(new[] { "host 4", "handler 4", "dual 4" }, Log);
    }
}
