/*
 * Wraps an event of async handlers so that handlers can be attached with + and -, through
 * Subscribe returning a disposable, or consumed as an async sequence. ToAsyncEnumerable subscribes
 * a queue for as long as the enumeration runs: every raise enqueues an item, and the iterator
 * yields the items in order. InvokeAsync raises the handlers one after another through the
 * sequential extension. The generic class mirrors the non-generic one but carries an argument with
 * each raise.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Platform.Tasks;

namespace Platform.Events
{
    public class AsyncEvent
    {
        /// <summary>
        /// Mutates this instance and returns it, so `e += h` leaves e pointing at the same object
        /// with one more handler.
        /// </summary>
        public static AsyncEvent operator +(AsyncEvent @event, AsyncEventHandler handler)
        {
            @event.AddHander(handler);
            return @event;
        }

        public static AsyncEvent operator -(AsyncEvent @event, AsyncEventHandler handler)
        {
            @event.RemoveHandler(handler);
            return @event;
        }
        
        public event AsyncEventHandler? Event;
        
        public void AddHander(AsyncEventHandler handler) => Event += handler;

        public void RemoveHandler(AsyncEventHandler handler) => Event -= handler;

        /// <summary>
        /// The handler is attached at once by the subscription's constructor, and disposing the
        /// result detaches it.
        /// </summary>
        public IDisposable Subscribe(AsyncEventHandler handler) => new AsyncEventSubscription(AddHander, RemoveHandler, handler);

        public async IAsyncEnumerable<object?> ToAsyncEnumerable(object? sender, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            // The queue subscribes here and unsubscribes when the iterator is disposed, for
            // example when a consumer's await foreach exits.
            using var queue = new AsyncEventQueue(AddHander, RemoveHandler);
            // The `is var` pattern always matches, so the loop never ends by itself: enumeration
            // stops when DequeueAsync throws or the consumer stops iterating. Each item is
            // EventArgs.Empty, typed as object.
            while (await queue.Queue.DequeueAsync(cancellationToken) is var item) 
                yield return item;
        }

        /// <summary>
        /// Event is null when no handler is attached; the extension method accepts a null receiver,
        /// and its sequential form then returns at once.
        /// </summary>
        public virtual async Task InvokeAsync(object sender, CancellationToken cancellationToken) => await Event.InvokeAsync(sender, cancellationToken);
    }
    
    public class AsyncEvent<TEventArgs>
    {
        public static AsyncEvent<TEventArgs> operator +(AsyncEvent<TEventArgs> @event, AsyncEventHandler<TEventArgs> handler)
        {
            @event.AddHander(handler);
            return @event;
        }
        
        public static AsyncEvent<TEventArgs> operator -(AsyncEvent<TEventArgs> @event, AsyncEventHandler<TEventArgs> handler)
        {
            @event.RemoveHandler(handler);
            return @event;
        }
        
        public event AsyncEventHandler<TEventArgs>? Event;
        
        public void AddHander(AsyncEventHandler<TEventArgs> handler) => Event += handler;

        public void RemoveHandler(AsyncEventHandler<TEventArgs> handler) => Event -= handler;

        /// <summary>
        /// No filter is passed, so every raise reaches the handler.
        /// </summary>
        public IDisposable Subscribe(AsyncEventHandler<TEventArgs> handler) => new AsyncEventSubscription<TEventArgs>(AddHander, RemoveHandler, null, handler);

        public async IAsyncEnumerable<TEventArgs> ToAsyncEnumerable(object? sender, [EnumeratorCancellation] CancellationToken cancellationToken = default)
        {
            using var queue = new AsyncEventQueue<TEventArgs>(AddHander, RemoveHandler);
            while (await queue.Queue.DequeueAsync(cancellationToken) is var item)
                yield return item;
        }

        /// <summary>
        /// Handlers run one at a time in subscription order, each awaited before the next one
        /// starts.
        /// </summary>
        public virtual async Task InvokeAsync(object sender, TEventArgs argument, CancellationToken cancellationToken = default) => await Event.InvokeAsync(sender, argument, cancellationToken);
    }
}
