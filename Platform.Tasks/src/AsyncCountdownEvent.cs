using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks;

public class AsyncCountdownEvent {
    private readonly AsyncManualResetEvent _Event;
    private          int                   _Count;

    /// <summary>
    ///     Constructor for the <see cref="AsyncCountdownEvent" />.
    /// </summary>
    /// <param name="initialCount">The number of signals this <see cref="AsyncCountdownEvent" /> must be first to release waiters.</param>
    public AsyncCountdownEvent(int initialCount) {
        if (initialCount < 0) {
            throw new ArgumentOutOfRangeException(nameof(initialCount));
        }

        _Count = initialCount;
        // A count of zero starts the event already set, so waits complete without any Signal.
        _Event = new AsyncManualResetEvent(_Count == 0);
    }


    /// <summary>
    ///     Signals the <see cref="AsyncCountdownEvent" />, decrementing the signal count.
    /// </summary>
    public void Signal() {
        // This early check only rejects obvious over-signaling; two racing callers can both pass
        // it, which the check on the decremented value below catches.
        if (_Count <= 0) {
            throw new InvalidOperationException();
        }

        // Exactly one caller sees the count reach zero, so the inner event is set once.
        int newCount = Interlocked.Decrement(ref _Count);
        if (newCount == 0) {
            _Event.Set();
        }
        else if (newCount < 0) {
            throw new InvalidOperationException();
        }
    }

    /// <summary>
    ///     Wait for the <see cref="AsyncCountdownEvent" />.
    /// </summary>
    public Task WaitAsync() => _Event.WaitAsync();

    /// <summary>
    ///     Wait for the <see cref="AsyncCountdownEvent" />, with cancellation support.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token used to cancel the wait.</param>
    public Task WaitAsync(CancellationToken cancellationToken) => _Event.WaitAsync(cancellationToken);

    /// <summary>
    ///     Wait for the <see cref="AsyncCountdownEvent" />, with timeout and cancellation support.
    /// </summary>
    /// <param name="timeout">The timeout used to cancel the wait.</param>
    /// <param name="cancellationToken">The cancellation token used to cancel the wait.</param>
    public Task<bool> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) =>
        _Event.WaitAsync(timeout, cancellationToken);


    /// <summary>
    ///     Decrements the number of remaining signals, and wait asynchronously for the event to be "set" by all participants.
    /// </summary>
    public Task SignalAndWaitAsync() {
        // Signal runs before the wait, so a caller that brings the count to zero releases itself
        // as well; an over-signal throws before any waiting begins.
        Signal();

        return WaitAsync();
    }

    /// <summary>
    ///     Decrements the number of remaining signals, and wait asynchronously for the event to be "set" by all participants.
    /// </summary>
    /// <param name="cancellationToken">The cancellation token used to cancel the wait.</param>
    public Task SignalAndWaitAsync(CancellationToken cancellationToken) {
        Signal();

        return WaitAsync(cancellationToken);
    }
}
