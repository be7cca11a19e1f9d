using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks;

public class AsyncBarrier {
    readonly int                          _ParticipantCount;
    int                                   _RemainingParticipants;
    ConcurrentStack<TaskCompletionSource> _Waiters;

    /// <summary>
    ///     Constructor for the <see cref="AsyncBarrier" />.
    /// </summary>
    /// <param name="participantCount">The number of participating tasks/threads.</param>
    public AsyncBarrier(int participantCount) {
        //it doesn't make sense to set participant count to zero or to a negative value
        if (participantCount <= 0) {
            throw new System.ArgumentOutOfRangeException(nameof(participantCount));
        }

        _RemainingParticipants = _ParticipantCount = participantCount;

        //initialize the current waiters collection
        _Waiters = new ConcurrentStack<TaskCompletionSource>();
    }

    /// <summary>
    ///     Decrements the number of remaining participants, and wait asynchronously for the barrier to be reached by all participants.
    /// </summary>
    public Task SignalAndWait() {
        // Each arrival pushes its own source before decrementing, so the last arrival finds every
        // waiter of this phase already in the stack.
        TaskCompletionSource waiter = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        _Waiters.Push(waiter);

        //if we're the last arriving participant
        if (Interlocked.Decrement(ref _RemainingParticipants) == 0) {
            //reset participants count for further reuse of the same barrier
            _RemainingParticipants = _ParticipantCount;

            //release waiters asynchronously
            var waitersToBeReleased = _Waiters;
            _Waiters = new ConcurrentStack<TaskCompletionSource>();
            // Stack order does not matter since every waiter is completed; SetResult is safe
            // because each source is completed only once per phase.
            Parallel.ForEach(waitersToBeReleased, x => {
                x.SetResult();
            });
        }

        //asynchronously await until the barrier is reached
        return waiter.Task;
    }
}
