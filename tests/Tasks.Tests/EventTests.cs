/*
 * Tests the delegate and event helpers against this class's own private events, which start out
 * null. The Subscribe, stream, queue and wait helpers take add and remove lambdas that attach
 * handlers to those events. After each helper is disposed or finishes, the tests check that the
 * event is null again, showing its handler was removed. Async handlers take a cancellation token
 * as their last parameter.
 */
using Platform;
using Platform.Events;
using Platform.Tasks;

namespace Tasks.Tests;

public class EventTests
{
    /// <summary>
    /// Wait bounds things that should happen. Short is the timeout or cancellation delay that is
    /// expected to fire.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);

    private event AsyncEventHandler<int> Changed;
    private event AsyncEventHandler Pinged;
    private event EventHandler<int> SyncChanged;
    private event EventHandler Raised;

    [Fact]
    public async Task InvokeAsync_RunsHandlersOneAfterAnother_AndStopsAtTheFirstFault()
    {
        var order = new List<string>();
        AsyncEventHandler<int> handler = null;
        // Invoking a null handler is expected to complete without throwing.
        await handler.InvokeAsync(this, 0);
        handler += async (s, e, c) => { await Task.Delay(20, c); order.Add("slow " + e); };
        handler += (s, e, c) => { order.Add("fast " + e); throw new InvalidOperationException(); };
        handler += (s, e, c) => { order.Add("never"); return Task.CompletedTask; };

        // The slow handler finishes its 20 ms delay before the fast one runs, and the fault in the
        // fast one stops the third, so "never" is not logged.
        await Assert.ThrowsAsync<InvalidOperationException>(() => handler.InvokeAsync(this, 1));
        Assert.Equal(new[] { "slow 1", "fast 1" }, order);
    }

    [Fact]
    public async Task InvokeParallelAsync_StartsEveryHandlerBeforeAwaitingAny()
    {
        var release = new TaskCompletionSource();
        var started = 0;
        AsyncEventHandler handler = async (s, c) => { Interlocked.Increment(ref started); await release.Task; };
        handler += async (s, c) => { Interlocked.Increment(ref started); await release.Task; };

        var all = handler.InvokeParallelAsync(this);
        // No await happens before this check, so both handlers must already have started while
        // release is still pending.
        Assert.Equal(2, started);
        Assert.False(all.IsCompleted);
        release.SetResult();
        await all.WaitAsync(Wait);
    }

    [Fact]
    public async Task Subscribe_ReturnsADisposableThatUnsubscribes()
    {
        var seen = new List<int>();
        using (Event.SubscribeAsync<int>(h => Changed += h, h => Changed -= h, (s, e, c) => { seen.Add(e); return Task.CompletedTask; }))
        using (Event.Subscribe<int>(h => SyncChanged += h, h => SyncChanged -= h, (s, e) => seen.Add(-e)))
        {
            await Changed.InvokeAsync(this, 1);
            SyncChanged(this, 2);
        }

        // Disposing each subscription removed its handler, which leaves both events with no
        // subscribers.
        Assert.Null(Changed);
        Assert.Null(SyncChanged);
        Assert.Equal(new[] { 1, -2 }, seen);
    }

    [Fact]
    public async Task ToAsyncEnumerable_YieldsFilteredRaisesInOrder_AndUnsubscribesWhenDone()
    {
        // The filter keeps odd values. Of the raises 1 to 4, the enumerator yields 1 and then 3.
        // Raise 3 is buffered until the second MoveNextAsync.
        await using (var events = Event.ToAsyncEnumerable<int>(h => Changed += h, h => Changed -= h, e => e % 2 == 1).GetAsyncEnumerator())
        {
            var first = events.MoveNextAsync();
            for (var i = 1; i <= 4; i++)
                await Changed.InvokeAsync(this, i);
            Assert.True(await first);
            Assert.Equal(1, events.Current);
            Assert.True(await events.MoveNextAsync());
            Assert.Equal(3, events.Current);
        }
        Assert.Null(Changed);

        await using (var raises = SyncEvent.ToAsyncEnumerable(h => Raised += h, h => Raised -= h).GetAsyncEnumerator())
        {
            var next = raises.MoveNextAsync();
            Raised(this, EventArgs.Empty);
            // AsTask is needed because ValueTask has no WaitAsync.
            Assert.True(await next.AsTask().WaitAsync(Wait));
        }
        Assert.Null(Raised);
    }

    [Fact]
    public async Task ToAsyncQueue_BuffersRaisesUntilDisposed()
    {
        using (var queue = SyncEvent.ToAsyncQueue<int>(h => SyncChanged += h, h => SyncChanged -= h))
        {
            SyncChanged(this, 1);
            SyncChanged(this, 2);
            // The first read goes through Queue directly and the second through the wrapper's own
            // MoveNextAsync, and both take from the same buffer in raise order.
            Assert.Equal(1, await queue.Queue.DequeueAsync());
            Assert.True(await queue.MoveNextAsync());
            Assert.Equal(2, queue.Current);
        }
        Assert.Null(SyncChanged);

        using (var queue = Event.ToAsyncQueue<int>(h => Changed += h, h => Changed -= h, e => e > 1))
        {
            await Changed.InvokeAsync(this, 1);
            await Changed.InvokeAsync(this, 2);
            Assert.Equal(2, await queue.Queue.DequeueAsync());
            // The filter drops 1, so 2 is the only buffered item and the queue is empty after it.
            Assert.Equal(0, queue.Queue.Count);
        }
        Assert.Null(Changed);
    }

    [Fact]
    public async Task Wait_ReturnsTheNextRaise_OrFailsOnTimeoutAndCancellation()
    {
        var waiting = Event.WaitAsync<int>(h => Changed += h, h => Changed -= h, CancellationToken.None);
        // This raise comes right after the call, so the wait must already be subscribed when
        // WaitAsync returns.
        await Changed.InvokeAsync(this, 7);
        Assert.Equal(7, await waiting.WaitAsync(Wait));

        await Assert.ThrowsAsync<TimeoutException>(() => Event.WaitAsync<int>(h => Changed += h, h => Changed -= h, Short, CancellationToken.None));
        // Cancellation fires after Short, well before the Wait timeout, and the exact
        // TaskCanceledException type is expected.
        await Assert.ThrowsAsync<TaskCanceledException>(() => Event.WaitAsync(h => Pinged += h, h => Pinged -= h, Wait, new CancellationTokenSource(Short).Token));
        Assert.Null(Changed);
        Assert.Null(Pinged);

        var raiser = Task.Run(async () =>
        {
            // The blocking Wait below holds the test thread, so this task waits until a handler is
            // attached before raising. A raise before that point would be lost.
            while (SyncChanged == null)
                await Task.Delay(5);
            SyncChanged(this, 5);
        });
        Assert.Equal(5, Event.Wait<int>(h => SyncChanged += h, h => SyncChanged -= h, Wait));
        await raiser;
        // Nothing raises this time, so the wait ends after Short. The null check that follows
        // shows the handler is removed after both a success and a timeout.
        Assert.Throws<TimeoutException>(() => Event.Wait<int>(h => SyncChanged += h, h => SyncChanged -= h, Short));
        Assert.Null(SyncChanged);
    }

    [Fact]
    public async Task AsyncEvent_TakesHandlersByOperatorOrSubscription_AndStreamsRaises()
    {
        var asyncEvent = new AsyncEvent<string>();
        var seen = new List<string>();
        AsyncEventHandler<string> handler = (s, e, c) => { seen.Add(e); return Task.CompletedTask; };
        asyncEvent += handler;
        using (asyncEvent.Subscribe((s, e, c) => { seen.Add(e.ToUpperInvariant()); return Task.CompletedTask; }))
            await asyncEvent.InvokeAsync(this, "a");
        asyncEvent -= handler;
        await asyncEvent.InvokeAsync(this, "b");
        // "a" reaches both handlers. By the time "b" is raised, the subscription has been disposed
        // and the operator handler removed, so nothing records it.
        Assert.Equal(new[] { "a", "A" }, seen);

        await using var raises = asyncEvent.ToAsyncEnumerable(this).GetAsyncEnumerator();
        var next = raises.MoveNextAsync();
        await asyncEvent.InvokeAsync(this, "c");
        Assert.True(await next);
        Assert.Equal("c", raises.Current);
    }

    [Fact]
    public async Task EventCallback_InvokesTheHandlersOfTheStoredInstance()
    {
        var callback = new EventCallback<int>();
        var sum = 0;
        AsyncEventHandler<int> removed = (s, e, c) => { sum += 100; return Task.CompletedTask; };
        callback.AddHandler((s, e, c) => { sum += e; return Task.CompletedTask; });
        callback.AddHandler(removed);
        callback.RemoveHandler(removed);

        await callback.InvokeAsync(this, 2);
        // Only the first handler remains after the add and remove, so the sum is 2 rather than
        // 102.
        Assert.Equal(2, sum);
    }

    [Fact]
    public async Task AsyncEnumerableSubscribe_PumpsItemsIntoTheCallback_UntilDisposed()
    {
        using var source = new AsyncQueue<int>();
        using var seen = new AsyncQueue<int>();
        // seen is a queue so the test can await each item the pump delivers instead of polling.
        var subscription = source.ToAsyncEnumerable(CancellationToken.None).Subscribe((object s, int e, CancellationToken c) => { seen.Enqueue(e); return Task.CompletedTask; });
        source.Enqueue(1);
        source.Enqueue(2);
        Assert.Equal(1, await seen.DequeueAsync().WaitAsync(Wait));
        Assert.Equal(2, await seen.DequeueAsync().WaitAsync(Wait));

        await subscription.DisposeAsync();
        source.Enqueue(3);
        // The short delay gives a still-running pump time to deliver item 3, so a count of 0 shows
        // that disposal stopped it.
        await Task.Delay(Short);
        Assert.Equal(0, seen.Count);
    }

#pragma warning disable CS0618 // EventStream is obsolete and forwards to SyncEvent
    [Fact]
    public async Task EventStream_ForwardsToSyncEvent()
    {
        // The filter drops 1, so the first item yielded is 2.
        await using var raises = EventStream.GetAsync<int>(h => SyncChanged += h, h => SyncChanged -= h, e => e > 1, CancellationToken.None).GetAsyncEnumerator();
        var next = raises.MoveNextAsync();
        SyncChanged(this, 1);
        SyncChanged(this, 2);
        Assert.True(await next);
        Assert.Equal(2, raises.Current);
    }
#pragma warning restore CS0618
}
