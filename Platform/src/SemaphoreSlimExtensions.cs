/*
 * Turns a SemaphoreSlim wait into a disposable token for using blocks. Each Lock or LockAsync
 * overload creates the token, waits for one slot, then returns it, and disposing the token calls
 * Release.
 */
using System.Threading;

namespace Platform;

public static class SemaphoreSlimExtensions
{
    /// <summary>
    /// Keeps only the semaphore, and Dispose releases one slot each time it runs.
    /// </summary>
    private class SemaphoreSlimLock : IDisposable
    {
        private readonly SemaphoreSlim Semaphore;

        public SemaphoreSlimLock(SemaphoreSlim semaphore)
        {
            Semaphore = semaphore;
        }

        public void Dispose()
        {
            Semaphore.Release();
        }
    }

    public static IDisposable Lock(this SemaphoreSlim slim)
    {
        SemaphoreSlimLock result = new(slim);

        slim.Wait();

        return result;
    }

    public static IDisposable Lock(this SemaphoreSlim slim, CancellationToken cancellationToken)
    {
        SemaphoreSlimLock result = new(slim);

        // If cancellation makes Wait throw, the caller never gets the token, so nothing releases a
        // slot that was never taken.
        slim.Wait(cancellationToken);

        return result;
    }

    public static IDisposable Lock(this SemaphoreSlim slim, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlimLock result = new(slim);

        // False means the timeout passed with no slot, so throwing keeps the caller from releasing
        // one it never got.
        if (!slim.Wait(timeout, cancellationToken))
        {
            throw new TimeoutException("Timeout waiting for semaphore");
        }

        return result;
    }

    public static async Task<IDisposable> LockAsync(this SemaphoreSlim slim)
    {
        SemaphoreSlimLock result = new(slim);

        await slim.WaitAsync();

        return result;
    }

    public static async Task<IDisposable> LockAsync(this SemaphoreSlim slim, CancellationToken cancellationToken)
    {
        SemaphoreSlimLock result = new(slim);

        await slim.WaitAsync(cancellationToken);

        return result;
    }

    public static async Task<IDisposable> LockAsync(this SemaphoreSlim slim, TimeSpan timeout, CancellationToken cancellationToken)
    {
        SemaphoreSlimLock result = new(slim);

        // Same timeout rule as the synchronous overload.
        if (!await slim.WaitAsync(timeout, cancellationToken))
        {
            throw new TimeoutException("Timeout waiting for semaphore");
        }

        return result;
    }
}
