/*
 * Acts as a manual reset signal for async code: one TaskCompletionSource stands for the signal,
 * and completing it releases every waiter. Reset swaps in a fresh, uncompleted source so later
 * waits block again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public class AsyncManualResetEvent
    {
        /// <summary>
        /// Volatile so each read sees the latest source swapped in by Reset.
        /// </summary>
        private volatile TaskCompletionSource _Tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

        public AsyncManualResetEvent(bool isSet = false)
        {
            if (isSet)
            {
                _Tcs.TrySetResult();
            }
        }

        public bool IsSet => _Tcs.Task.IsCompleted;

        public void Set()
        {
            _Tcs.TrySetResult();
        }

        public void Reset()
        {
            while (true)
            {
                var tcs = _Tcs;
                // An uncompleted source is already reset. Otherwise the swap happens only if no
                // other thread replaced the source meanwhile, and the loop retries if one did.
                if (!tcs.Task.IsCompleted || Interlocked.CompareExchange(ref _Tcs, new TaskCompletionSource(), tcs) == tcs)
                {
                    return;
                }
            }
        }

        public async Task WaitAsync()
        {
            await _Tcs.Task;
        }

        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            using (cancellationToken.Register(() => {
                tcs.TrySetCanceled();
            }))
            {
                // Awaiting the task that completed first passes cancellation on to the caller.
                await await Task.WhenAny(tcs.Task, _Tcs.Task);
            }
        }

        public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Takes a snapshot of the current signal, so a Reset during the wait does not change
            // what is awaited.
            var taskCopy = _Tcs.Task;

            var tcs = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

            using (new TimeoutTimer(() => {
                tcs.TrySetResult();
            }, timeout))
            {
                using (cancellationToken.Register(() => {
                    tcs.TrySetCanceled();
                }))
                {
                    // WhenAny does not throw, so a timeout or a cancellation after the start both
                    // return false; only the signal being set returns true.
                    return (await Task.WhenAny(tcs.Task, taskCopy)) == taskCopy;
                }
            }
        }
    }
}
