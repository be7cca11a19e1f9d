using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Obsolete
{

    public static class IObservableExtensions
    {

        #region Methods

        /// <summary>
        ///     Subscribes an element handler an awaits observable to process all elements.
        /// </summary>
        /// <typeparam name="T">The type of the elements in the source sequence.</typeparam>
        /// <param name="observable">Observable to observe.</param>
        /// <param name="callbackAsync">Action to invoke for each element in the observable sequence.</param>
        /// <param name="cancellationToken">Cancellation token provider that will be passed to the action that allows the processing to be stopped..</param>
        public static Task SubscribeAsync<T>(this IObservable<T> observable, Func<T, CancellationToken, Task> callbackAsync, CancellationToken cancellationToken)
        {
            // The loop runs on the thread pool, and the returned task ends when the observable
            // completes, faults or is cancelled.
            return Task.Run(() => ProcessStream(observable.ToAsyncEnumerable(), callbackAsync, cancellationToken));
        }

        public static async Task ProcessStream<T>(this IAsyncEnumerable<T> stream, Func<T, CancellationToken, Task> callbackAsync, CancellationToken cancellationToken)
        {
            // The token is passed to the enumerator, so cancelling ends MoveNextAsync as well as
            // reaching each callback.
            var Trigger = stream.WithCancellation(cancellationToken).GetAsyncEnumerator();
            try
            {
                // Items are handled one at a time, and the next item is not read until the
                // callback's task completes.
                while (await Trigger.MoveNextAsync())
                {
                    var Item = Trigger.Current;
                    await callbackAsync(Item, cancellationToken);
                }
            }
            finally
            {
                // The enumerator is disposed even when a callback throws or the stream is
                // cancelled, which releases the observable subscription.
                await Trigger.DisposeAsync();
            }
        }

        [Obsolete]
        private static async Task<T> AsyncObservableWrapper<T>(T arg, Func<T, Task> next)
        {
            await next(arg);
            return arg;
        }

        [Obsolete]
        public static IObservable<T> Sequential<T>(this IObservable<T> source, Func<T, Task> handler) => source.Select(a => Observable.FromAsync(() => AsyncObservableWrapper(a, handler))).Concat();

        [Obsolete]
        public static IObservable<T> Parallel<T>(this IObservable<T> source, Func<T, Task> handler, int count = 0)
        {
            var WorkerObservable = source.Select(a => Observable.FromAsync(() => AsyncObservableWrapper(a, handler)));
            // A count of zero or less allows unlimited concurrent handlers, and results come out
            // in completion order.
            return count <= 0
                ? WorkerObservable.Merge()
                : WorkerObservable.Merge(count);
        }


        public static IObservable<IList<TSource>> EagerThrottle<TSource>(this IObservable<TSource> source, TimeSpan timeSpan)
        {
            // Empty windows are dropped, so a quiet period emits nothing instead of an empty list.
            return source.Buffer(timeSpan).Where(t => t.Any());
        }


        public static IObservable<IList<TSource>> LazyThrottle<TSource>(this IObservable<TSource> source, TimeSpan timeSpan)
        {
            return source.Buffer(timeSpan).Where(t => t.Any());
        }

        #endregion

    }
}
