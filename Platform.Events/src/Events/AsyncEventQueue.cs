/*
 * Subscriptions that buffer each raise of an event into an AsyncQueue, so a consumer can await
 * items one by one instead of handling them inside the callback. The non-generic form enqueues
 * EventArgs.Empty for each raise. The generic form enqueues the argument, optionally filtered by
 * the base class. Each object is also its own async enumerator, and its MoveNextAsync never
 * returns false, so the subscription lasts until Dispose is called.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Tasks;

namespace Platform.Events
{
    internal class AsyncEventQueue : AsyncEventSubscription, IAsyncEventQueue<EventArgs>
    {
        /// <summary>
        /// The field initializer runs before the base constructor subscribes, so a raise that
        /// arrives during construction already has a queue.
        /// </summary>
        public AsyncQueue<EventArgs> Queue { get; } = new();

        public AsyncEventQueue(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe) : base(subscribe, unsubscribe) { }

        protected override Task Handler(object? sender, CancellationToken cancellationToken)
        {
            Queue.Enqueue(EventArgs.Empty);
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            // Makes repeated calls no-ops, so the queue is disposed only once.
            if (IsDisposed)
                return;
            IsDisposed = true;
            // Unsubscribes before disposing the queue, so later raises no longer reach Handler.
            base.Dispose();
            Queue.Dispose();
        }
        
        #region Convenience methods for enumerating in background thread
        
        private bool IsDisposed;
        
        private CancellationToken CancellationToken;
        
        /// <summary>
        /// Every call returns this same object, so concurrent enumerations share Current and keep
        /// only the most recent token.
        /// </summary>
        public IAsyncEnumerator<EventArgs> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            CancellationToken = cancellationToken;
            return this;
        }

        public EventArgs Current { get; private set; }

        public async ValueTask<bool> MoveNextAsync()
        {
            Current = await Queue.DequeueAsync(CancellationToken);
            // Always true; enumeration ends only when DequeueAsync throws.
            return true;
        }

        /// <summary>
        /// Does nothing, so leaving an await foreach keeps the subscription alive; only Dispose
        /// detaches it.
        /// </summary>
        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        
        #endregion
    }
    
    internal class AsyncEventQueue<TEventArgs> : AsyncEventSubscription<TEventArgs>, IAsyncEventQueue<TEventArgs>
    {
        public AsyncQueue<TEventArgs> Queue { get; } = new();

        /// <summary>
        /// The optional filter is applied by the base class before Handler sees the argument.
        /// </summary>
        public AsyncEventQueue(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter = null) : base(subscribe, unsubscribe, filter) { }

        protected override Task Handler(object? sender, TEventArgs args, CancellationToken cancellationToken)
        {
            Queue.Enqueue(args);
            return Task.CompletedTask;
        }

        public override void Dispose()
        {
            if (IsDisposed)
                return;
            // Same one-time guard as in the non-generic form: the flag is set before unsubscribing
            // and disposing the queue.
            IsDisposed = true;
            base.Dispose();
            Queue.Dispose();
        }
        
        #region Convenience methods for enumerating in background thread
        
        private bool IsDisposed;
        
        private CancellationToken CancellationToken;
        
        public IAsyncEnumerator<TEventArgs> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            CancellationToken = cancellationToken;
            return this;
        }

        public TEventArgs Current { get; private set; }

        public async ValueTask<bool> MoveNextAsync()
        {
            Current = await Queue.DequeueAsync(CancellationToken);
            // Always true, as in the non-generic form.
            return true;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;
        
        #endregion
    }
}
