using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// A subscription to an async enumerable.
    /// </summary>
    /// <typeparam name="TEventArgs">The type of the event arguments.</typeparam>
    internal class AsyncEnumerableSubscription<TEventArgs> : IAsyncDisposable
    {
        /// <summary>
        /// The cancellation token source.
        /// </summary>
        private readonly CancellationTokenSource CancellationTokenSource;

        /// <summary>
        /// The task responsible for iterating over the async enumerable.
        /// </summary>
        private readonly Task Task;

        /// <summary>
        /// Creates a new instance of <see cref="AsyncEnumerableSubscription{TEventArgs}"/>.
        /// </summary>
        /// <param name="enumerable">The async enumerable.</param>
        /// <param name="callback">The event handler.</param>
        public AsyncEnumerableSubscription(IAsyncEnumerable<TEventArgs> enumerable, EventHandler<TEventArgs> callback)
        {
            CancellationTokenSource = new CancellationTokenSource();
            // Task.Run keeps a producer that runs synchronously for a while from blocking the
            // constructor.
            Task = Task.Run(() => Worker(enumerable, callback, CancellationTokenSource.Token));
        }

        /// <summary>
        /// Creates a new instance of <see cref="AsyncEnumerableSubscription{TEventArgs}"/>.
        /// </summary>
        /// <param name="enumerable">The async enumerable.</param>
        /// <param name="callback">The event handler.</param>
        public AsyncEnumerableSubscription(IAsyncEnumerable<TEventArgs> enumerable, AsyncEventHandler<TEventArgs> callback)
        {
            CancellationTokenSource = new CancellationTokenSource();
            Task = Task.Run(() => Worker(enumerable, callback, CancellationTokenSource.Token));
        }

        /// <summary>
        /// The task that iterates over the async enumerable.
        /// </summary>
        private async Task Worker(IAsyncEnumerable<TEventArgs> enumerable, EventHandler<TEventArgs> callback, CancellationToken cancellationToken)
        {
            // WithCancellation hands the token to the producer. `await using` disposes the
            // enumerator when the loop ends normally, by cancellation or by a handler exception.
            await using var enumerator = enumerable.WithCancellation(cancellationToken).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                var item = enumerator.Current;
                // A synchronous handler runs on the worker thread. If it throws, the loop stops
                // and the exception surfaces from DisposeAsync.
                callback(this, item);
            }
        }

        /// <summary>
        /// The task that iterates over the async enumerable.
        /// </summary>
        private async Task Worker(IAsyncEnumerable<TEventArgs> enumerable, AsyncEventHandler<TEventArgs> callback, CancellationToken cancellationToken)
        {
            await using var enumerator = enumerable.WithCancellation(cancellationToken).GetAsyncEnumerator();

            while (await enumerator.MoveNextAsync())
            {
                var item = enumerator.Current;
                // The handler gets the same token, so it can stop early on dispose. Items are
                // handled one at a time, and the next item is not requested until this await
                // completes.
                await callback(this, item, cancellationToken);
            }
        }

        /// <inheritdoc />
        public async ValueTask DisposeAsync()
        {
            // Cancel comes first, because awaiting the task before it would wait until the stream
            // finished on its own, which may never happen.
            CancellationTokenSource.Cancel();
            // Rethrows whatever ended the worker, including an exception from the handler, but not
            // the cancellation this disposal requested.
            try
            {
                await Task;
            }
            catch (OperationCanceledException) when (CancellationTokenSource.IsCancellationRequested)
            {
            }
        }
    }
}
