using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks {

    /// <summary>
    /// Derived types decide how the queue is filled and drained; every access to _Queue is expected
    /// to hold a lock on it, as Pending does.
    /// </summary>
    public abstract class AsyncWait {
        protected readonly Queue<TaskCompletionSource<bool>> _Queue = new Queue<TaskCompletionSource<bool>>();

        public int Pending { 
            get { lock (_Queue) return _Queue.Count; }
        }

        // Override these for each type
        protected abstract TaskCompletionSource<bool> DequeueTask();
        /// <summary>
        /// Returning null means the caller got in at once and must not await anything.
        /// </summary>
        protected abstract TaskCompletionSource<bool> StartWait();
        /// <summary>
        /// Completes at most one waiter; completions that fail because the waiter was already
        /// cancelled or timed out are skipped.
        /// </summary>
        protected internal void Release() {
            TaskCompletionSource<bool> tcs;
            do {
                tcs = DequeueTask();
                if (tcs == null)
                    return;
                // TrySet will fail if the task was cancelled, but theoretically can occur
                // for other reasons too - which is why we loop back with another call to
                // DequeueTask
            } while (!tcs.TrySetResult(true));
        }

        protected async Task EnterAsync() {
            var tcs = StartWait();
            if (tcs != null) {
                await tcs.Task;
            }
        }

        protected async Task EnterAsync(CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            var tcs = StartWait();
            if (tcs == null)
                return;
            // Hook cancellation, put it out of scope when we're done
            using (cancellationToken.Register(() => tcs.TrySetCanceled())) {
                await tcs.Task;
            }
        }

        /// <summary>
        /// Returns false when the timeout fires first; a cancelled token surfaces as a cancelled
        /// task instead.
        /// </summary>
        protected async Task<bool> EnterAsync(TimeSpan timeout, CancellationToken cancellationToken) {
            cancellationToken.ThrowIfCancellationRequested();
            var tcs = StartWait();
            if (tcs == null)
                return true;

            // This will clean itself up after itself
            using (new TimeoutTimer(() => tcs.TrySetResult(false), timeout)) {
                // Hook cancellation, put it out of scope when we're done
                using (cancellationToken.Register(() => tcs.TrySetCanceled())) {
                    // Both registrations are disposed before returning, so a late timer or token
                    // cannot touch a finished wait.
                    return await tcs.Task;
                }
            }
        }
    }
}
