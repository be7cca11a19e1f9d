/*
 * Extensions for async streams: one ends enumeration with a TimeoutException when a single item
 * takes too long, and two throttles group items into lists by time window. Each throttle runs the
 * source on a thread-pool task that adds items to a shared list under a lock, while a one-shot
 * timer callback moves that list into an AsyncQueue. The returned stream reads that queue through
 * DequeueUntilCancelled. When the source ends or fails, the producer flushes the last batch and
 * cancels a private token, which makes the reader drain the queue and stop. The producer task is
 * then awaited so its error or cancellation reaches the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks;

public static class AsyncEnumerableExtensions
{
    public static IAsyncEnumerable<TItem> WithTimeout<TItem>(this IAsyncEnumerable<TItem> source,
        TimeSpan? timeout, CancellationToken cancellationToken = default)
    {
        // A null timeout means no limit, so the source is returned unwrapped.
        if (!timeout.HasValue)
        {
            return source;
        }

        return source.WithTimeoutInternal<TItem>(timeout.Value, cancellationToken);
    }
    
    internal static async IAsyncEnumerable<TItem> WithTimeoutInternal<TItem>(this IAsyncEnumerable<TItem> source,
        TimeSpan timeout, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Linked so that either the caller's token or the timeout cancels the source enumerator.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        await using var enumerator = source.GetAsyncEnumerator(cts.Token);

        while (true)
        {
            bool hasnext;
            try
            {
                // Restarted before every MoveNextAsync, so the limit applies to each wait for the
                // next item rather than to the whole stream.
                cts.CancelAfter(timeout);
                hasnext = await enumerator.MoveNextAsync();
            }
            catch (OperationCanceledException)
            {
                // If the caller's token is not cancelled, the cancellation came from CancelAfter,
                // so it is reported as a timeout.
                if (!cancellationToken.IsCancellationRequested)
                {
                    throw new TimeoutException();
                }

                throw;
            }

            if (!hasnext)
            {
                yield break;
            }

            yield return enumerator.Current;
        }
    }

    public static async IAsyncEnumerable<List<TSource>> EagerThrottle<TSource>(this IAsyncEnumerable<TSource> source,
        TimeSpan timespan, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // events and isdelayed are shared by the producer and the timer callback and are only
        // touched inside lock(queue).
        var events = new List<TSource>();
        var isdelayed = false;
        using var cancellation = new CancellationTokenSource();
        using var queue = new AsyncQueue<List<TSource>>();
        // Created without a due time, so flush runs only after timer.Change arms it.
        using var timer = new Timer(flush);
        async Task producer()
        {
            try
            {
                await foreach (var evt in source.WithCancellation(cancellationToken))
                {
                    lock (queue)
                    {
                        events.Add(evt);
                        // With a 1s window and items at 0s, 0.2s and 0.5s, [a] is queued at once
                        // and [b, c] when the timer fires at 1s. The first item after a flush is
                        // again sent immediately.
                        if (!isdelayed)
                        {
                            queue.Enqueue(events);
                            timer.Change(timespan, Timeout.InfiniteTimeSpan);
                            events = new List<TSource>();
                            isdelayed = true;
                        }
                    }
                }
            }
            finally
            {
                // Flushing before cancelling ensures the last batch is already queued when the
                // reader sees the cancellation.
                flush(null);
                cancellation.Cancel();
            }
        }
        void flush(object o)
        {
            lock (queue)
            {
                if (events.Count > 0)
                {
                    queue.Enqueue(events);
                }
                events = new List<TSource>();
                isdelayed = false;
            }
        }
        // Runs the source concurrently, so items keep collecting while the caller processes
        // earlier lists.
        var task = Task.Run(producer);
        await foreach (var list in DequeueUntilCancelled(queue, cancellation.Token))
        {
            yield return list;
        }
        // Rethrows any exception or cancellation from the source after all queued lists have been
        // yielded.
        await task;
    }

    public static async IAsyncEnumerable<List<TSource>> LazyThrottle<TSource>(this IAsyncEnumerable<TSource> source,
        TimeSpan timespan, [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var events = new List<TSource>();
        var isdelayed = false;
        using var cancellation = new CancellationTokenSource();
        using var queue = new AsyncQueue<List<TSource>>();
        using var timer = new Timer(flush);
        async Task producer()
        {
            try
            {
                await foreach (var evt in source.WithCancellation(cancellationToken))
                {
                    lock (queue)
                    {
                        events.Add(evt);
                        // Nothing is sent on the first item. With a 1s window and items at 0s,
                        // 0.2s and 0.5s, the single list [a, b, c] is queued when the timer fires
                        // at 1s.
                        if (!isdelayed)
                        {
                            timer.Change(timespan, Timeout.InfiniteTimeSpan);
                            isdelayed = true;
                        }
                    }
                }
            }
            finally
            {
                flush(null);
                cancellation.Cancel();
            }
        }
        void flush(object o)
        {
            lock (queue)
            {
                if (events.Count > 0)
                {
                    queue.Enqueue(events);
                }
                events = new List<TSource>();
                isdelayed = false;
            }
        }
        var task = Task.Run(producer);
        await foreach (var list in DequeueUntilCancelled(queue, cancellation.Token))
        {
            yield return list;
        }
        await task;
    }

    /// <summary>
    /// The producer cancels after its last flush; the queue is drained, then the stream ends so
    /// that the producer's end or error is passed on.
    /// </summary>
    private static async IAsyncEnumerable<List<TSource>> DequeueUntilCancelled<TSource>(AsyncQueue<List<TSource>> queue, CancellationToken cancellationToken)
    {
        while (true)
        {
            List<TSource> list;
            try
            {
                list = await queue.DequeueAsync(cancellationToken);
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // Items flushed just before cancellation are still yielded. The loop breaks only
                // once the queue is empty.
                if (!queue.TryDequeue(out list))
                {
                    break;
                }
            }
            yield return list;
        }
    }
}
