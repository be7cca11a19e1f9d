/*
 * Lets one caller at a time hold a lock, by blocking or by awaiting; the returned handle frees the
 * lock when disposed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
namespace Platform.Tasks
{
    public class AsyncLock
    {
        /// <summary>
        /// The count starts and caps at one, so releasing twice for one acquire throws.
        /// </summary>
        private readonly SemaphoreSlim Semaphore = new SemaphoreSlim(1, 1);
        public IDisposable Lock()
        {
            Semaphore.Wait();
            return new LockReleaser(Semaphore);
        }
        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken = default)
        {
            // A cancelled token makes this throw before any handle exists, so nothing is held.
            await Semaphore.WaitAsync(cancellationToken);
            return new LockReleaser(Semaphore);
        }
        private class LockReleaser : IDisposable
        {
            private readonly SemaphoreSlim _semaphore;
            public LockReleaser(SemaphoreSlim semaphore)
            {
                _semaphore = semaphore;
            }
            public void Dispose()
            {
                _semaphore.Release();
            }
        }
    }
}
