/*
 * Ties an event subscription to an IDisposable. The constructor hands a callback to the subscribe
 * action at once, and Dispose passes that same stored delegate to unsubscribe. The generic form
 * can wrap the callback in a filter, and the queue classes supply their callback by overriding
 * Handler.
 */
using System;

namespace Platform.Events
{
    internal class EventSubscription : IDisposable
    {
        private readonly Action<EventHandler> Unsubscribe;
        private readonly EventHandler Callback;

        public EventSubscription(Action<EventHandler> subscribe, Action<EventHandler> unsubscribe, EventHandler? callback = default)
        {
            Unsubscribe = unsubscribe;
            // Without a callback, the virtual Handler is bound, so a derived override receives the
            // events. A Handler that is not overridden throws on each event.
            Callback = callback ?? Handler;
            subscribe(Callback);
        }

        protected virtual void Handler(object sender, EventArgs args) => throw new NotImplementedException();

        public virtual void Dispose() => Unsubscribe(Callback);
    }

    internal class EventSubscription<TEventArgs> : IDisposable
    {
        private readonly Action<EventHandler<TEventArgs>> Unsubscribe;
        private readonly EventHandler<TEventArgs> Callback;

        public EventSubscription(Action<EventHandler<TEventArgs>> subscribe, Action<EventHandler<TEventArgs>> unsubscribe, Func<TEventArgs, bool>? filter, EventHandler<TEventArgs>? callback = default)
        {
            Unsubscribe = unsubscribe;
            callback ??= Handler;
            // Storing the wrapper matters because unsubscribe must receive this exact delegate.
            // With a filter of e => e.Count > 0, an event whose Count is 0 never reaches callback.
            if (filter is null) Callback = callback;
            else Callback = (s, e) => { if (filter(e!)) callback(s, e); };
            subscribe(Callback);
        }

        protected virtual void Handler(object sender, TEventArgs args) => throw new NotImplementedException();

        public virtual void Dispose() => Unsubscribe(Callback);
    }

    internal class EventHandlerSubscription<TEventHandler> : IDisposable
    {
        private readonly Action<TEventHandler> Unsubscribe;
        private readonly TEventHandler Callback;

        public EventHandlerSubscription(Action<TEventHandler> subscribe, Action<TEventHandler> unsubscribe, TEventHandler callback)
        {
            Unsubscribe = unsubscribe;
            Callback = callback;
            subscribe(Callback);
        }

        public virtual void Dispose() => Unsubscribe(Callback);
    }
}
