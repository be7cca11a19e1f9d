using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// Provides an asynchronous mutual exclusion lock.
    /// </summary>
    public class AsyncMonitor
    {
        public bool IsBussy
        {
            get { return _IsEntered; }
        }

        /// <summary>
        /// The number of clients waiting for the current entered client.
        /// </summary>
        public int Pending
        {
            get
            {
                Int32 pending;
                // The count covers only queued waiters; the holder of the lock is not in the
                // queue.
                lock (_Queue)
                    pending = _Queue.Count;

                return pending;
            }
        }

        /// <summary>
        /// Asynchronously acquire the lock.
        /// </summary>
        /// <returns></returns>
        public async Task<IDisposable> LockAsync()
        {
            // A null result means the lock was free and is now held by this caller, so no await is
            // needed.
            var tcs = StartWait();

            if (tcs != null)
                await tcs.Task;

            return new AsyncWaitReleaser(this);
        }

        /// <summary>
        /// Asynchronously acquire the lock.
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
        {
            // Check if the operation should be canceled.
            cancellationToken.ThrowIfCancellationRequested();

            var tcs = StartWait();

            // Check if the lock was acquired at once.
            if (tcs is null)
                return new AsyncWaitReleaser(this);

            // Registering after StartWait means a token cancelled in between still fires the
            // callback at once and fails the wait.
            using (cancellationToken.Register(delegate
            {
                // Cancel the wait.
                tcs.TrySetCanceled();
            }))
            {
                // Catch it when the wait is canceled.
                try
                {
                    // Cancellation can race with Release; if Release wins, the waiter already owns
                    // the lock and TrySetCanceled does nothing.
                    await tcs.Task;
                }
                catch (OperationCanceledException)
                {
                    // Remove the waiter.
                    CancelWait(tcs);

                    // The waiter is removed before rethrowing so Release never hands the lock to a
                    // caller that has gone away.
                    throw;
                }
            }

            // Resume the method
            return new AsyncWaitReleaser(this);
        }

        /// <summary>
        /// Asynchronously acquire the lock.
        /// </summary>
        /// <param name="timeout"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        public async Task<IDisposable> LockAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            // Check if the operation should be canceled.
            cancellationToken.ThrowIfCancellationRequested();

            var tcs = StartWait();

            // Check if the lock was acquired at once.
            if (tcs is null)
                return new AsyncWaitReleaser(this);

            // The timer completes the wait with false rather than cancelling it, which tells a
            // timeout apart from a token cancellation.
            using (new TimeoutTimer(delegate
            {
                tcs.TrySetResult(false);
            }, timeout))
            {
                using (cancellationToken.Register(delegate
                {
                    // Cancel the wait.
                    tcs.TrySetCanceled();
                }))
                {
                    // Catch it when the wait is canceled.
                    try
                    {
                        // True comes only from Release, which has already passed ownership to this
                        // waiter.
                        if (await tcs.Task)
                            return new AsyncWaitReleaser(this);

                        // The waiter is removed so a later Release skips it; Release would also
                        // skip it because its TrySetResult fails.
                        CancelWait(tcs);

                        throw new TimeoutException();
                    }
                    catch (OperationCanceledException)
                    {
                        // Remove the waiter.
                        CancelWait(tcs);

                        throw;
                    }
                }
            }
        }

        protected internal void Release()
        {
            TaskCompletionSource<Boolean> tcs;
            do
            {
                // The lock passes straight to the next waiter without clearing the entered flag,
                // so no new caller can take it in between.
                lock (_Queue)
                {
                    // With no waiters left the gate opens; this is the only place the entered flag
                    // is cleared.
                    if (_Queue.Count == 0)
                    {
                        _IsEntered = false;
                        return;
                    }

                    tcs = _Queue[0];
                    _Queue.RemoveAt(0);
                }

                //Iterate while the signal object has been canceled.
            } while (!tcs.TrySetResult(true));
        }

        /// <summary>
        /// Returns null when the lock was taken at once, otherwise a source that completes with
        /// true when the lock is handed over.
        /// </summary>
        private TaskCompletionSource<Boolean> StartWait()
        {
            lock (_Queue)
            {
                // Test if the gate is free.
                if (!_IsEntered)
                {
                    // Mark it enterd.
                    _IsEntered = true;

                    // No wait is needed.
                    return null;
                }

                // Create a task completion source.
                var tcs = new TaskCompletionSource<Boolean>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

                // The gate was closed, and this process will wait.
                _Queue.Add(tcs);

                return tcs;
            }
        }

        private TaskCompletionSource<Boolean> CancelWait(TaskCompletionSource<Boolean> tcs)
        {
            lock (_Queue)
            {
                // Removing a waiter that Release already dequeued does nothing.
                _Queue.Remove(tcs);

                return tcs;
            }
        }

        private readonly List<TaskCompletionSource<Boolean>> _Queue
            = new List<TaskCompletionSource<Boolean>>();

        private Boolean _IsEntered;

        /// <summary>
        /// The object used to release the waiting client.
        /// </summary>
        private class AsyncWaitReleaser : IDisposable
        {
            /// <summary>
            /// Each disposal calls Release once, so disposing the same releaser twice releases
            /// twice.
            /// </summary>
            internal AsyncWaitReleaser(AsyncMonitor waiter)
            {
                _Waiter = waiter;
            }

            public void Dispose()
            {
                _Waiter.Release();
            }

            private AsyncMonitor _Waiter;
        }
    }
}
