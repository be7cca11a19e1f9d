/*
 * Turns classic EventHandler events into async streams or async queues, each backed by an
 * EventQueue built from caller-supplied subscribe and unsubscribe callbacks.
 */
using System.Runtime.CompilerServices;

namespace Platform.Events;

public static class SyncEvent
{
    public static async IAsyncEnumerable<EventArgs> ToAsyncEnumerable(
        Action<EventHandler> subscribe,
        Action<EventHandler> unsubscribe,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        // The queue is disposed when the consumer stops enumerating or the loop throws, so it
        // lives only as long as the enumeration.
        using var queue = new EventQueue(subscribe, unsubscribe);
        // The loop has no exit of its own; only cancellation or an exception from DequeueAsync
        // ends it.
        while (true)
            yield return await queue.Queue.DequeueAsync(cancellationToken);
    }

    /// <summary>
    /// Not an iterator, so the token passes straight to the filtering overload with no filter.
    /// </summary>
    public static IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(
        Action<EventHandler<TEventArgs>> subscribe,
        Action<EventHandler<TEventArgs>> unsubscribe,
        CancellationToken cancellationToken = default
    ) => ToAsyncEnumerable<TEventArgs>(subscribe, unsubscribe, filter: null, cancellationToken);

    public static async IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(
        Action<EventHandler<TEventArgs>> subscribe,
        Action<EventHandler<TEventArgs>> unsubscribe,
        Func<TEventArgs, bool>? filter = null,
        [EnumeratorCancellation] CancellationToken cancellationToken = default
    )
    {
        using var queue = new EventQueue<TEventArgs>(subscribe, unsubscribe, filter);
        while (true)
            yield return await queue.Queue.DequeueAsync(cancellationToken);
    }

    /// <summary>
    /// The caller owns the returned queue and must dispose it.
    /// </summary>
    public static IAsyncEventQueue<EventArgs> ToAsyncQueue(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe) =>
        new EventQueue(subscribe, unsubscribe);

    public static IAsyncEventQueue<TEventArgs> ToAsyncQueue<TEventArgs>(
        Action<EventHandler<TEventArgs>> subscribe,
        Action<EventHandler<TEventArgs>> unsubscribe,
        Func<TEventArgs, bool>? filter = null
    ) => new EventQueue<TEventArgs>(subscribe, unsubscribe, filter);
}
