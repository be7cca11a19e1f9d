/*
 * Keeps a list of async handlers that hold their targets only through weak references, so a
 * subscriber can be collected while still listed. Each entry stores a weak target, the method and
 * a compiled callback that takes the target as a parameter instead of capturing it. Raising copies
 * the list, awaits each live entry in turn, then prunes entries whose targets are gone. Dead
 * entries are also pruned on add and remove, and the list itself is the lock for every access to
 * it.
 */
using System.Linq.Expressions;
using System.Reflection;
using Platform.Events;
namespace Platform.Signals.Models;

/// <summary>
///     Weak collection of asynchronous event handlers
/// </summary>
/// <typeparam name="TEventArgs">Event arguments type</typeparam>
public class WeakAsyncEventHandlerCollection<TEventArgs>
{
    private record Handler(
        WeakReference TargetReference,
        MethodInfo Method,
        CallbackDelegate Callback);

    /// <summary>
    /// Open-instance form of a handler: the target is passed on each call, so a stored callback
    /// does not keep a subscriber alive.
    /// </summary>
    private delegate Task CallbackDelegate(object target, object sender, TEventArgs e, CancellationToken cancellationToken);

    private List<Handler> Handlers = new();

    /// <summary>
    /// Compiled callbacks keyed by target type and method, shared by all collections of the same
    /// TEventArgs and guarded by locking the dictionary itself.
    /// </summary>
    private static Dictionary<CallbackKey, CallbackDelegate> Callbacks =
        new();

    private static CallbackDelegate GetOrCreateCallback(AsyncEventHandler<TEventArgs> eventHandler)
    {
        // Static methods have no target to convert, so the wrapper ignores its target argument and
        // invokes the original delegate; this path is not cached.
        if (eventHandler.Target == null)
        {
            return new CallbackDelegate((t, s, a, c) => eventHandler.Invoke(s, a, c));
        }

        var key = new CallbackKey(eventHandler.Target.GetType(), eventHandler.Method);
        lock (Callbacks)
        {
            if (!Callbacks.TryGetValue(key, out var value))
            {
                // Builds (target, sender, args, token) => ((TargetType)target).Method(sender,
                // args, token) and compiles it once per key.
                var targetExpression = Expression.Parameter(typeof(object), "target");
                var senderExpression = Expression.Parameter(typeof(object), "sender");
                var argsExpression = Expression.Parameter(typeof(TEventArgs), "args");
                var cancellationTokenExpression = Expression.Parameter(typeof(CancellationToken), "cancellationToken");
                Expression<CallbackDelegate> expression = Expression.Lambda<CallbackDelegate>(
                    Expression.Call(Expression.Convert(targetExpression, eventHandler.Target.GetType()),
                        eventHandler.Method,
                        senderExpression, argsExpression, cancellationTokenExpression),
                    targetExpression, senderExpression, argsExpression, cancellationTokenExpression);
                Callbacks[key] = value = expression.Compile();
            }

            return value;
        }
    }

    /// <summary>
    ///     Adds an listener
    /// </summary>
    /// <param name="eventHandler">Event handler callback</param>
    public void AddListener(AsyncEventHandler<TEventArgs> eventHandler)
    {
        InternalAddListener(eventHandler);
    }

    /// <summary>
    ///     Returns collection size
    /// </summary>
    public int Count()
    {
        lock (Handlers)
        {
            return Handlers.Count;
        }
    }

    private Handler InternalAddListener(AsyncEventHandler<TEventArgs> eventHandler)
    {
        lock (Handlers)
        {
            // Static entries survive pruning: their TargetReference is null, null?.IsAlive yields
            // null, and null == false is false, so only entries whose weak target was collected
            // are dropped.
            Handlers.RemoveAll(t => t.TargetReference?.IsAlive == false);
            var callback = GetOrCreateCallback(eventHandler);
            // A static handler is stored with a null reference rather than a WeakReference;
            // raising and removal use that null to tell static entries apart.
            var handler = new Handler(eventHandler.Target == null
                    ? null
                    : new WeakReference(eventHandler.Target), eventHandler.Method,
                callback);
            Handlers.Add(handler);
            return handler;
        }
    }

    /// <summary>
    ///     Removes an listener
    /// </summary>
    /// <param name="handler">Event handler callback</param>
    public void RemoveListener(AsyncEventHandler<TEventArgs> handler)
    {
        // Matching is by target identity and method, and only the first match is removed, so a
        // handler added twice needs two removals.
        InternalRemoveListener(handler.Target, handler.Method);
    }

    private void InternalRemoveListener(object target, MethodInfo method)
    {
        lock (Handlers)
        {
            // With a null target this matches the first static entry with the same method.
            var handler = Handlers.FirstOrDefault(h => target != null
                ? h.TargetReference?.Target == target && h.Method == method
                : h.TargetReference == null && h.Method == method);
            if (handler != null) Handlers.Remove(handler);
            Handlers.RemoveAll(t => t.TargetReference?.IsAlive == false);
        }
    }

    /// <summary>
    ///     Adds an handler over subscription
    /// </summary>
    /// <param name="eventHandler">Event handler callback</param>
    public IDisposable Subscribe(AsyncEventHandler<TEventArgs> eventHandler)
    {
        var handler = InternalAddListener(eventHandler);
        // The proxy keeps the weak reference and method, not the delegate, so holding the
        // subscription does not keep the subscriber alive.
        return new WeakEventUnsubscribeProxy(this, handler.TargetReference, handler.Method);
    }

    private List<Handler> GetHandlers()
    {
        lock (Handlers)
        {
            // A copy lets raising await handlers outside the lock while handlers add or remove
            // listeners.
            return Handlers.ToList();
        }
    }

    /// <summary>
    /// Record equality compares the Type and MethodInfo values, which lets this serve as a
    /// dictionary key.
    /// </summary>
    private record CallbackKey(Type Type, MethodInfo Method);

    private class WeakEventUnsubscribeProxy : IDisposable
    {
        private WeakAsyncEventHandlerCollection<TEventArgs> Collection;
        private WeakReference TargetReference;
        private MethodInfo Method;

        public WeakEventUnsubscribeProxy(WeakAsyncEventHandlerCollection<TEventArgs> collection,
            WeakReference targetReference,
            MethodInfo method)
        {
            Collection = collection;
            TargetReference = targetReference;
            Method = method;
        }

        /// <inheritdoc />
        public void Dispose()
        {
            if (TargetReference == null)
            {
                Collection.InternalRemoveListener(null, Method);
                return;
            }

            // If the target has already been collected there is nothing to remove; its entry goes
            // at the next pruning.
            var target = TargetReference.Target;
            if (target != null) Collection.InternalRemoveListener(target, Method);
        }
    }
    /// <summary>
    /// Raises event over collection
    /// </summary>
    /// <param name="sender">Event sender</param>
    /// <param name="args">Event arguments</param>
    /// <param name="cancellationToken">Cancellation Token</param>
    public async Task RaiseAsync(object sender, TEventArgs args, CancellationToken cancellationToken)
    {
        // Handlers run in the order added, each awaited before the next; an exception from one
        // stops the rest and skips the pruning below.
        var handlers = GetHandlers();
        foreach (var (targetReference, _, callback) in handlers)
        {
            if (targetReference == null)
            {
                await callback.Invoke(null, sender, args, cancellationToken);
            }
            else
            {
                // Reading Target into a local holds a strong reference for the whole call, so the
                // subscriber cannot be collected mid-invocation.
                var target = targetReference.Target;
                if (target != null) await callback.Invoke(target, sender, args, cancellationToken);
            }
        }

        lock (Handlers)
        {
            // Drops entries whose targets were collected before or during this raise.
            Handlers.RemoveAll(t => t.TargetReference?.IsAlive == false);
        }
    }
}
