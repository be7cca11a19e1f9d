/*
 * Runs a background task that enumerates an async sequence and hands each item to a callback,
 * passing the subscription itself as the sender. Both constructors use one cancellation source.
 * Its token is attached to the enumerator and, for async callbacks, is also passed to each
 * invocation. The worker starts inside the constructor, so items may be delivered before the
 * caller holds the returned object. Exceptions from the worker surface only when DisposeAsync
 * awaits it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Events
{
    internal class AsyncEnumerableSubscription<TEventArgs> : IAsyncDisposable
    {
        /// <summary>
        /// Cancelled only by DisposeAsync; its token stops the enumeration and reaches async
        /// callbacks that are still running.
        /// </summary>
        private readonly CancellationTokenSource CancellationTokenSource;
        
        /// <summary>
        /// The running worker, kept so that DisposeAsync can wait for it to finish and observe how
        /// it ended.
        /// </summary>
        private readonly Task Task;

        public AsyncEnumerableSubscription(IAsyncEnumerable<TEventArgs> enumerable, EventHandler<TEventArgs> callback)
        {
            CancellationTokenSource = new CancellationTokenSource();
            Task = Task.Run(() => Worker(enumerable, callback, CancellationTokenSource.Token));
        }
        
        public AsyncEnumerableSubscription(IAsyncEnumerable<TEventArgs> enumerable, AsyncEventHandler<TEventArgs> callback)
        {
            CancellationTokenSource = new CancellationTokenSource();
            Task = Task.Run(() => Worker(enumerable, callback, CancellationTokenSource.Token));
        }

        private async Task Worker(IAsyncEnumerable<TEventArgs> enumerable, EventHandler<TEventArgs> callback, CancellationToken cancellationToken)
        {
            await using var enumerator = enumerable.WithCancellation(cancellationToken).GetAsyncEnumerator();
            // Each item is handled to completion before the next MoveNextAsync, so a slow callback
            // holds back the sequence, and a throwing callback ends the worker.
            while (await enumerator.MoveNextAsync())
                callback.Invoke(this, enumerator.Current);
        }
        
        private async Task Worker(IAsyncEnumerable<TEventArgs> enumerable, AsyncEventHandler<TEventArgs> callback, CancellationToken cancellationToken)
        {
            await using var enumerator = enumerable.WithCancellation(cancellationToken).GetAsyncEnumerator();
            // The same token goes to the callback, so cancelling at disposal can also interrupt a
            // handler that is still in progress.
            while (await enumerator.MoveNextAsync())
                await callback.Invoke(this, enumerator.Current, cancellationToken);
        }

        public async ValueTask DisposeAsync()
        {
            // Cancel before awaiting, or the worker could wait for the next item forever. Awaiting
            // rethrows whatever ended the worker, except the cancellation this disposal requested.
            CancellationTokenSource.Cancel();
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
