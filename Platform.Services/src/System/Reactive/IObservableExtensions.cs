/*
 * Extension methods bridging IObservable to async processing. SubscribeAsync converts the
 * observable to an async enumerable and, on a thread-pool task, awaits a callback for each item in
 * order. The obsolete Sequential and Parallel wrap an async handler per item with
 * Observable.FromAsync and combine the results with Concat or Merge, passing each item through
 * unchanged. EagerThrottle and LazyThrottle both group items into fixed time windows and drop
 * empty windows.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

// ReSharper disable once CheckNamespace
namespace System.Reactive
{
    public static class IObservableExtensions
    {
        /// <summary>
        /// The returned task ends when the stream ends or when a callback or the stream throws; the
        /// token is passed both to the enumerator and to each callback.
        /// </summary>
        public static Task SubscribeAsync<T>(this IObservable<T> observable, Func<T, CancellationToken, Task> callbackAsync, CancellationToken cancellationToken)
        {
            return Task.Run(() => ProcessStream(observable.ToAsyncEnumerable(), callbackAsync, cancellationToken));
        }

        public static async Task ProcessStream<T>(this IAsyncEnumerable<T> stream, Func<T, CancellationToken, Task> callbackAsync, CancellationToken cancellationToken)
        {
            // await using disposes the enumerator even when a callback throws or cancellation ends
            // the loop.
            await using var asyncEnumerator = stream.WithCancellation(cancellationToken).GetAsyncEnumerator();
            while (await asyncEnumerator.MoveNextAsync()) 
            {
                var item = asyncEnumerator.Current;
                // Awaiting each callback before the next MoveNextAsync means at most one callback
                // runs at a time, in arrival order.
                await callbackAsync(item, cancellationToken);
            }
        }

        [Obsolete]
        static async Task<T> AsyncObservableWrapper<T>(T arg, Func<T, Task> next)
        {
            await next(arg);
            return arg;
        }

        [Obsolete]
        public static IObservable<T> Sequential<T>(this IObservable<T> source, Func<T, Task> handler)
        {
            // Concat subscribes to each FromAsync observable only after the previous one finishes,
            // so handlers run one at a time in order.
            return source.Select(a => Observable.FromAsync(() => AsyncObservableWrapper(a, handler))).Concat();
        }

        [Obsolete]
        public static IObservable<T> Parallel<T>(this IObservable<T> source, Func<T, Task> handler, int count = 0)
        {
            var observable = source.Select(a => Observable.FromAsync(() => AsyncObservableWrapper(a, handler)));
            // A count of zero or less merges without a limit, while a positive count caps how many
            // handlers run at once. E.g. count 2 with five items runs two at a time and emits
            // items as their handlers finish.
            return count <= 0 ? observable.Merge() : observable.Merge(count);
        }

        /// <summary>
        /// Emits each non-empty window of items once per timeSpan; windows with no items are
        /// filtered out.
        /// </summary>
        public static IObservable<IList<TSource>> EagerThrottle<TSource>(this IObservable<TSource> source, TimeSpan timeSpan)
        {
            // Note: This will buffer items until the delay expires

            return source
                .Buffer(timeSpan)
                .Where(t => t.Any());
        }

        /// <summary>
        /// Uses the same Buffer and filter as EagerThrottle, so both produce the same windows.
        /// </summary>
        public static IObservable<IList<TSource>> LazyThrottle<TSource>(this IObservable<TSource> source, TimeSpan timeSpan)
        {
            // Note: This will buffer items until the delay expires
        
            return source
                .Buffer(timeSpan)
                .Where(t => t.Any());
        }
    }
}
