/*
 * Turns raised events into an awaitable stream. The base constructor subscribes Handler, which
 * pushes each event's arguments into an AsyncQueue, and the instance acts as its own async
 * enumerator, awaiting one dequeued item per MoveNextAsync. One variant serves plain EventHandler
 * and one serves EventHandler<TEventArgs> with an optional filter. Dispose unsubscribes and then
 * disposes the queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Tasks;

namespace Platform.Events
{
    internal class EventQueue : EventSubscription, IAsyncEventQueue<EventArgs>
    {
        private bool IsDisposed;
        /// <summary>
        /// C# runs this initializer before the base constructor subscribes, so an event raised
        /// during construction still finds a queue.
        /// </summary>
        public AsyncQueue<EventArgs> Queue { get; } = new AsyncQueue<EventArgs>();

        public EventQueue(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe)
            : base(subscribe, unsubscribe)
        {
        }

        protected override void Handler(object sender, EventArgs args) => Queue.Enqueue(args);

        public override void Dispose()
        {
            // Repeated Dispose calls do nothing. Unsubscribing first stops new events from
            // reaching the queue before it is disposed.
            if (IsDisposed) return;
            IsDisposed = true;
            base.Dispose();
            Queue.Dispose();
        }

        #region IAsyncEnumerable<EventArgs>

        private CancellationToken CancellationToken;

        public IAsyncEnumerator<EventArgs> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            // The token is kept on the instance, and the enumerator returned is the instance
            // itself, so each call replaces the token used by every enumeration in progress.
            CancellationToken = cancellationToken;
            return this;
        }

        public EventArgs Current { get; private set; }

        public async ValueTask<bool> MoveNextAsync()
        {
            Current = (await Queue.DequeueAsync(CancellationToken))!;
            // MoveNextAsync never reports the end of the sequence, so an await foreach keeps
            // waiting for the next event until the loop is left or the dequeue throws.
            return true;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        #endregion
    }

    internal class EventQueue<TEventArgs> : EventSubscription<TEventArgs>, IAsyncEventQueue<TEventArgs>
    {
        private bool IsDisposed;
        public AsyncQueue<TEventArgs> Queue { get; } = new AsyncQueue<TEventArgs>();

        public EventQueue(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter = default)
            : base(subscribe, unsubscribe, filter) { }

        protected override void Handler(object sender, TEventArgs args) => Queue.Enqueue(args);

        public override void Dispose()
        {
            if (IsDisposed) return;
            IsDisposed = true;
            base.Dispose();
            Queue.Dispose();
        }

        #region IAsyncEnumerable<TEventArgs>

        private CancellationToken CancellationToken;

        public IAsyncEnumerator<TEventArgs> GetAsyncEnumerator(CancellationToken cancellationToken = default)
        {
            CancellationToken = cancellationToken;
            return this;
        }

        public TEventArgs Current { get; private set; }

        public async ValueTask<bool> MoveNextAsync()
        {
            Current = (await Queue.DequeueAsync(CancellationToken))!;
            return true;
        }

        public ValueTask DisposeAsync() => ValueTask.CompletedTask;

        #endregion
    }
}
