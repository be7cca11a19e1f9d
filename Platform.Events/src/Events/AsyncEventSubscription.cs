/*
 * Ties a handler's lifetime to a disposable object: the constructor attaches a callback through
 * the given subscribe delegate, and Dispose detaches the same delegate instance through
 * unsubscribe. When no callback is given, the virtual Handler is used; derived classes override
 * it, and the base version throws. The generic form can wrap the callback in a filter so that only
 * matching arguments are forwarded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Platform.Events;

namespace Platform.Events
{
    /// <summary>
    /// Base class for in flight subscription to async events
    /// </summary>
    internal class AsyncEventSubscription : IDisposable
    {
        private readonly Action<AsyncEventHandler> Unsubscribe;
        
        /// <summary>
        /// Stored so that Dispose removes exactly the delegate instance that was added.
        /// </summary>
        private readonly AsyncEventHandler Callback;
        
        public AsyncEventSubscription(Action<AsyncEventHandler> subscribe, Action<AsyncEventHandler> unsubscribe, AsyncEventHandler? callback = null)
        {
            Unsubscribe = unsubscribe;
            // Handler binds to the derived override even here in the base constructor, before the
            // derived constructor body has run.
            Callback = callback ?? Handler;
            subscribe(Callback);
        }
        
        protected virtual Task Handler(object? sender, CancellationToken cancellationToken) => throw new NotImplementedException();

        /// <summary>
        /// Virtual so that queue subclasses can also release their buffer.
        /// </summary>
        public virtual void Dispose() => Unsubscribe(Callback);
    }
    
    internal class AsyncEventSubscription<TEventArgs> : IDisposable
    {
        private readonly Action<AsyncEventHandler<TEventArgs>> Unsubscribe;
        
        /// <summary>
        /// Holds the filter wrapper when there is one; a newly built lambda would not match on
        /// removal, so this instance is kept.
        /// </summary>
        private readonly AsyncEventHandler<TEventArgs> Callback;
        
        public AsyncEventSubscription(Action<AsyncEventHandler<TEventArgs>> subscribe, Action<AsyncEventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter, AsyncEventHandler<TEventArgs>? callback = null)
        {
            Unsubscribe = unsubscribe;
            callback = callback ?? Handler;
            // For example, with the filter e => e > 0, raising 5 calls the callback, while raising
            // -1 returns a completed task without calling it.
            Callback = filter is null ? callback : ((sender, e, c) => filter(e) ? callback(sender, e, c) : Task.CompletedTask);
            subscribe(Callback);
        }

        protected virtual Task Handler(object? sender, TEventArgs args, CancellationToken cancellationToken) => throw new NotImplementedException();

        public virtual void Dispose() => Unsubscribe(Callback);
    }
}
