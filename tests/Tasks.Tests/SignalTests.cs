/*
 * Exercises the async signalling primitives: auto-reset and manual-reset events, a countdown, a
 * barrier and a pause token. The tests start waits, check after Short that they are still
 * incomplete, trigger the primitive, and await the released waits within Wait.
 */
using Platform.Tasks;

namespace Tasks.Tests;

public class SignalTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);

    [Fact]
    public async Task AutoResetEvent_SetReleasesOneWaiter_OrIsKeptForTheNextWait()
    {
        var signal = new AsyncAutoResetEvent();
        // Two waits queue, and one Set must release only the first, leaving second pending.
        var first = signal.WaitAsync();
        var second = signal.WaitAsync();
        signal.Set();
        await first.WaitAsync(Wait);
        await Task.Delay(Short);
        Assert.False(second.IsCompleted);
        signal.Set();
        await second.WaitAsync(Wait);

        // A Set with no waiter is kept, so IsSet stays true until the next wait consumes it.
        signal.Set();
        Assert.True(signal.IsSet);
        await signal.WaitAsync().WaitAsync(Wait);
        Assert.False(signal.IsSet);
    }

    [Fact]
    public async Task AutoResetEvent_PulseAllTimeoutCancellationAndDispose()
    {
        var signal = new AsyncAutoResetEvent();
        var waiters = new[] { signal.WaitAsync(), signal.WaitAsync() };
        // PulseAll releases every current waiter without leaving the event set.
        signal.PulseAll();
        await Task.WhenAll(waiters).WaitAsync(Wait);
        Assert.False(signal.IsSet);

        Assert.False(await signal.WaitAsync(Short));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => signal.WaitAsync(new CancellationTokenSource(Short).Token));
        // Pending is zero, so the timed-out and cancelled waits were removed.
        Assert.Equal(0, signal.Pending);

        var pending = signal.WaitAsync();
        // Disposing fails an outstanding wait with ObjectDisposedException.
        signal.Dispose();
        await Assert.ThrowsAsync<ObjectDisposedException>(() => pending);
    }

    [Fact]
    public async Task ManualResetEvent_ReleasesEveryWaiter_UntilReset()
    {
        var gate = new AsyncManualResetEvent();
        var waiters = new[] { gate.WaitAsync(), gate.WaitAsync(CancellationToken.None) };
        Assert.False(await gate.WaitAsync(Short, CancellationToken.None));

        gate.Set();
        await Task.WhenAll(waiters).WaitAsync(Wait);
        // Once set, a timed wait returns true and the event stays set until Reset.
        Assert.True(await gate.WaitAsync(Short, CancellationToken.None));

        gate.Reset();
        Assert.False(gate.IsSet);
        Assert.False(await gate.WaitAsync(Short, CancellationToken.None));
    }

    [Fact]
    public async Task CountdownEvent_ReleasesAtZero_AndRejectsExtraSignals()
    {
        var countdown = new AsyncCountdownEvent(2);
        var waiting = countdown.WaitAsync();
        countdown.Signal();
        // One of two signals leaves the count at one, so a timed wait returns false.
        Assert.False(await countdown.WaitAsync(Short, CancellationToken.None));

        await countdown.SignalAndWaitAsync().WaitAsync(Wait);
        await waiting.WaitAsync(Wait);
        // At zero, a further Signal throws InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => countdown.Signal());
    }

    [Fact]
    public async Task Barrier_ReleasesEveryoneWhenTheLastArrives_PhaseAfterPhase()
    {
        var barrier = new AsyncBarrier(3);
        for (var phase = 0; phase < 2; phase++)
        {
            // Two of three participants arrive and must wait, and the third releases all of them.
            // The loop repeats to show the barrier works again for the next phase.
            var early = new[] { barrier.SignalAndWait(), barrier.SignalAndWait() };
            await Task.Delay(Short);
            Assert.DoesNotContain(early, t => t.IsCompleted);
            await barrier.SignalAndWait().WaitAsync(Wait);
            await Task.WhenAll(early).WaitAsync(Wait);
        }
    }

    [Fact]
    public async Task PauseToken_WaitsWhilePaused()
    {
        var source = new PauseTokenSource();
        var token = source.Token;
        await token.WaitWhilePausedAsync().WaitAsync(Wait);

        source.IsPaused = true;
        var waiting = token.WaitWhilePausedAsync();
        await Task.Delay(Short);
        Assert.False(waiting.IsCompleted);
        Assert.True(token.IsPaused);
        source.IsPaused = false;
        await waiting.WaitAsync(Wait);

        source.IsPaused = true;
        // The token ends the wait although the source is still paused, and the test expects
        // completion, not an exception.
        await token.WaitWhilePausedAsync(new CancellationTokenSource(Short).Token).WaitAsync(Wait);
    }
}
