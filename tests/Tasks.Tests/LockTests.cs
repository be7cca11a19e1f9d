/*
 * Exercises the async locks of Platform.Tasks: a plain lock, a semaphore, a monitor, a
 * reader-writer lock, a per-key lock and a region lock. The tests hold a lock and start requests
 * that must stay pending. They let other requests give up by timeout or cancellation. Then they
 * dispose the holders in turn and await the waiters within Wait, so a lost release fails the test
 * instead of hanging it.
 */
using Platform.Tasks;

namespace Tasks.Tests;

public class LockTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Serves both as the timeout or cancellation delay that must fire and as the pause before
    /// checking that a waiter is still blocked.
    /// </summary>
    private static readonly TimeSpan Short = TimeSpan.FromMilliseconds(30);

    [Fact]
    public async Task AsyncLock_ExcludesASecondHolder_UntilReleased()
    {
        var asyncLock = new AsyncLock();
        var first = await asyncLock.LockAsync();
        var second = asyncLock.LockAsync();
        // A cancelled third request must throw while the lock is held, without disturbing the
        // queued second one.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => asyncLock.LockAsync(new CancellationTokenSource(Short).Token));
        Assert.False(second.IsCompleted);

        first.Dispose();
        (await second.WaitAsync(Wait)).Dispose();
        asyncLock.Lock().Dispose();
    }

    [Fact]
    public async Task AsyncSemaphore_AdmitsItsCount_ThenServesWaitersFirstInFirstOut()
    {
        var semaphore = new AsyncSemaphore(2);
        var a = await semaphore.LockAsync();
        var b = await semaphore.LockAsync();
        var c = semaphore.LockAsync();
        var d = semaphore.LockAsync(CancellationToken.None);
        Assert.True(semaphore.IsBussy);

        await Assert.ThrowsAsync<TimeoutException>(() => semaphore.LockAsync(Short, CancellationToken.None));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => semaphore.LockAsync(new CancellationTokenSource(Short).Token));
        // The timed-out and cancelled requests have left the queue, so only c and d count as
        // pending.
        Assert.Equal(2, semaphore.Pending);

        a.Dispose();
        // Releasing a hands its slot to c, the earlier waiter, while d keeps waiting: first in,
        // first out.
        var third = await c.WaitAsync(Wait);
        await Task.Delay(Short);
        Assert.False(d.IsCompleted);
        third.Dispose();
        (await d.WaitAsync(Wait)).Dispose();
        b.Dispose();
        Assert.False(semaphore.IsBussy);
    }

    [Fact]
    public async Task AsyncMonitor_SkipsAWaiterThatTimedOut()
    {
        var monitor = new AsyncMonitor();
        var held = await monitor.LockAsync();
        var timedOut = monitor.LockAsync(Short, CancellationToken.None);
        var next = monitor.LockAsync();
        await Assert.ThrowsAsync<TimeoutException>(() => timedOut);
        // Only next stays queued after the timeout, so disposing held must pass the lock straight
        // to it.
        Assert.Equal(1, monitor.Pending);

        held.Dispose();
        (await next.WaitAsync(Wait)).Dispose();
        Assert.False(monitor.IsBussy);
    }

    [Fact]
    public async Task ReaderWriterLock_SharesReads_AndAWriterWaitsForThemAndHoldsLaterReads()
    {
        var rw = new AsyncReaderWriterLock();
        var r1 = await rw.LockReadAsync();
        var r2 = await rw.LockReadAsync();
        Assert.Equal(2, rw.ActiveCount);
        // The writer queues behind the two readers, and r3 queues behind the writer instead of
        // joining the active reads.
        var write = rw.LockWriteAsync();
        var r3 = rw.LockReadAsync();

        r1.Dispose();
        await Task.Delay(Short);
        Assert.False(write.IsCompleted);
        r2.Dispose();
        var writer = await write.WaitAsync(Wait);
        Assert.Equal(AsyncLockType.Write, rw.State);
        Assert.False(r3.IsCompleted);

        writer.Dispose();
        (await r3.WaitAsync(Wait)).Dispose();
        Assert.Equal(AsyncLockType.None, rw.State);
    }

    [Fact]
    public async Task ReaderWriterLock_LimitsReaders_AndSkipsWaitersThatGaveUp()
    {
        // With one reader allowed, r2 must wait for r1 even though no writer holds the lock.
        var rw = new AsyncReaderWriterLock(maximumReadTasks: 1);
        var r1 = await rw.LockReadAsync();
        var r2 = rw.LockReadAsync();
        await Assert.ThrowsAsync<TimeoutException>(() => rw.LockWriteAsync(Short, CancellationToken.None));
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => rw.LockWriteAsync(new CancellationTokenSource(Short).Token));
        Assert.False(r2.IsCompleted);

        r1.Dispose();
        (await r2.WaitAsync(Wait)).Dispose();
        Assert.Equal(AsyncLockType.None, rw.State);
        // A PendingCount of zero shows the abandoned writers were dropped, and a fresh writer then
        // gets the lock.
        Assert.Equal(0, rw.PendingCount);
        (await rw.LockWriteAsync().WaitAsync(Wait)).Dispose();
    }

    [Fact]
    public async Task NamedLock_LocksEachKeyApart_WithTheConfiguredReadLimit()
    {
        var named = new AsyncNamedLock(maximumReadTasks: 1);
        var a = await named.LockWriteAsync("a");
        (await named.LockWriteAsync("b").WaitAsync(Wait)).Dispose();
        // A writer on b got through while a was held, so the keys are locked apart; a read on a
        // still waits for the writer.
        var read = named.LockReadAsync("a");
        await Task.Delay(Short);
        Assert.False(read.IsCompleted);

        a.Dispose();
        var reader = await read.WaitAsync(Wait);
        var secondReader = named.LockReadAsync("a");
        await Task.Delay(Short);
        Assert.False(secondReader.IsCompleted);
        reader.Dispose();
        (await secondReader.WaitAsync(Wait)).Dispose();
    }

    [Fact]
    public async Task RegionLock_WritesRegionsTogether_WholeLockWaitsForThem_AndPendingIsCapped()
    {
        var regions = new AsyncRegionLock<string>(maximumPendingTasks: 2);
        var a = await regions.LockWriteAsync("a");
        var b = await regions.LockWriteAsync("b").WaitAsync(Wait);
        Assert.Equal(2, regions.ActiveCount);
        // The lock with no region waits for both a and b, and a2 queues behind it.
        var whole = regions.LockWriteAsync();
        var a2 = regions.LockWriteAsync("a");
        // With whole and a2 waiting, the cap of two is reached, so a third request throws
        // AsyncLockCountExceededException.
        await Assert.ThrowsAsync<AsyncLockCountExceededException>(() => regions.LockReadAsync("c"));

        a.Dispose();
        await Task.Delay(Short);
        Assert.False(whole.IsCompleted);
        b.Dispose();
        var wholeLock = await whole.WaitAsync(Wait);
        Assert.False(a2.IsCompleted);
        wholeLock.Dispose();
        (await a2.WaitAsync(Wait)).Dispose();
        Assert.Equal(0, regions.ActiveCount);
    }
}
