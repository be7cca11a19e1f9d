using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks;

public class AsyncAutoResetEvent : IDisposable {
    #region Instance variables

    private bool _Signaled;
    private bool _Disposed;

    private List<TaskCompletionSource<bool>> _Queue = new List<TaskCompletionSource<bool>>();

    #endregion

    #region Initialization

    /// <summary>
    ///     Constructor for the <see cref="AsyncAutoResetEvent" />.
    /// </summary>
    /// <param name="isSet">Pass <c>true</c> to set the event, or <c>false</c> to just initialize the event.</param>
    public AsyncAutoResetEvent(bool isSet = false) {
        _Signaled = isSet;
    }

    #endregion


    #region Wait methods

    /// <summary>
    ///     Wait for the <see cref="AsyncAutoResetEvent" />.
    /// </summary>
    public async Task WaitAsync() {
        TaskCompletionSource<bool>? tcs = StartWait();

        if (tcs != null) {
            await tcs.Task;
        }
    }

    /// <summary>
    ///     Wait for the <see cref="AsyncAutoResetEvent" />, with cancellation support.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token used to cancel the wait.</param>
    public async Task WaitAsync(CancellationToken cancellationToken) {
        cancellationToken.ThrowIfCancellationRequested();

        TaskCompletionSource<bool>? tcs = StartWait();

        if (tcs == null) {
            return;
        }

        // A cancellation that races a Set may lose: if Set already completed this source,
        // TrySetCanceled does nothing and the wait succeeds.
        using (cancellationToken.Register(() => { tcs.TrySetCanceled(); })) {
            try {
                await tcs.Task;
            }
            catch (OperationCanceledException) {
                // The canceled source is still queued; removing it keeps Pending accurate, and Set
                // would skip it anyway because TrySetResult fails on it.
                CancelWait(tcs);
                throw;
            }
        }
    }

    /// <summary>
    ///     Wait for the <see cref="AsyncAutoResetEvent" />, with timeout and cancellation support.
    /// </summary>
    /// <param name="timeout">The timeout used to cancel the wait.</param>
    /// <param name="cancellationToken">The cancellation token used to cancel the wait.</param>
    public async Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken = default) {
        cancellationToken.ThrowIfCancellationRequested();

        TaskCompletionSource<bool>? tcs = StartWait();

        if (tcs == null) {
            return true;
        }

        // The timer completes the source with false rather than canceling it, so a timeout returns
        // false while a token cancellation throws.
        using (new TimeoutTimer(() => { tcs.TrySetResult(false); }, timeout)) {
            using (cancellationToken.Register(() => { tcs.TrySetCanceled(); })) {
                try {
                    if (await tcs.Task) {
                        return true;
                    }

                    // Reached only when the timer won; the source is dropped from the queue so
                    // later Set calls do not count it as a waiter.
                    CancelWait(tcs);
                    return false;
                }
                catch (OperationCanceledException) {
                    CancelWait(tcs);
                    throw;
                }
            }
        }
    }

    #endregion

    #region Set methods

    /// <summary>
    ///     Sets the event, and allows the next waiting <see cref="Task" /> to complete.
    /// </summary>
    public void Set() {
        // Loops because a dequeued source may already be canceled or timed out; such entries are
        // discarded until one actually releases or the queue empties and the signal is stored.
        while (true) {
            lock (_Queue) {
                if (_Disposed) {
                    throw new ObjectDisposedException(GetType().Name);
                }

                if (_Queue.Count == 0) {
                    _Signaled = true;
                    break;
                }

                TaskCompletionSource<bool> toRelease = _Queue[0];
                _Queue.RemoveAt(0);

                if (toRelease.TrySetResult(true)) {
                    break;
                }
            }
        }
    }

    /// <summary>
    ///     Sets the event, and allows to complete all waiting tasks
    /// </summary>
    public void PulseAll() {
        TaskCompletionSource<bool>[] tasks = null!;
        lock (_Queue) {
            if (_Disposed) {
                throw new ObjectDisposedException(GetType().Name);
            }

            tasks = _Queue.ToArray();
            _Queue.Clear();
            // Unlike Set, releasing every queued waiter leaves the event unsignaled, so a wait
            // that starts afterwards blocks even if the queue was empty.
            _Signaled = false;
        }

        foreach (TaskCompletionSource<bool> toRelease in tasks) {
            toRelease.TrySetResult(true);
        }
    }

    #endregion

    #region Helper members

    /// <summary>
    ///     Determines whether the event is in a signaled state.
    /// </summary>
    public bool IsSet => _Signaled;

    /// <summary>
    ///     Gets number of awaiting tasks.
    /// </summary>
    public int Pending {
        get {
            lock (_Queue) {
                return _Queue.Count;
            }
        }
    }

    #endregion

    #region Helper methods

    /// <summary>
    /// Returns null when a stored signal was consumed, meaning the caller proceeds at once;
    /// otherwise the new source is queued in arrival order.
    /// </summary>
    private TaskCompletionSource<bool>? StartWait() {
        lock (_Queue) {
            if (_Disposed) {
                throw new ObjectDisposedException(GetType().Name);
            }

            if (_Signaled) {
                _Signaled = false;
                return null;
            }

            // Continuations run asynchronously so completing a source inside Set's lock never runs
            // a waiter's code while that lock is held.
            TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

            _Queue.Add(tcs);

            return tcs;
        }
    }

    private TaskCompletionSource<bool> CancelWait(TaskCompletionSource<bool> tcs) {
        lock (_Queue) {
            _Queue.Remove(tcs);
            return tcs;
        }
    }

    #endregion

    #region Dispose interface

    public void Dispose() {
        // A second Dispose throws instead of being ignored.
        if (_Disposed) {
            throw new ObjectDisposedException(GetType().Name);
        }

        TaskCompletionSource<bool>[] tasks = null!;

        lock (_Queue) {
            tasks = _Queue.ToArray();
            _Queue.Clear();
            _Signaled = false;
            _Disposed = true;
        }

        // One exception instance is shared by every pending waiter.
        ObjectDisposedException exception = new ObjectDisposedException(nameof(AsyncAutoResetEvent));
        foreach (TaskCompletionSource<bool> task in tasks) {
            task.TrySetException(exception);
        }
    }

    #endregion
}
