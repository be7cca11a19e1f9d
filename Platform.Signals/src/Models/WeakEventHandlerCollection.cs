/*
 * Keeps event handlers whose targets are held only through weak references, so subscribing does
 * not keep a subscriber alive. Each target type and method pair is compiled once into an open
 * delegate that takes the target per call. These delegates are cached in a static dictionary
 * shared by every collection with the same TEventArgs. Raise copies the list under the lock,
 * invokes the handlers outside it and skips collected targets. Dead entries are pruned after Raise
 * and during adding and removing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
namespace Platform.Signals.Models;
public class WeakEventHandlerCollection<TEventArgs>
{
    /// <summary>
    /// The target is passed on each call instead of being bound, so a cached delegate holds no
    /// strong reference to any subscriber.
    /// </summary>
    private delegate void CallbackDelegate(object target, object sender, TEventArgs e);
    private static Dictionary<CallbackKey, CallbackDelegate> Callbacks = new Dictionary<CallbackKey, CallbackDelegate>();
    private static CallbackDelegate GetOrCreateCallback(EventHandler<TEventArgs> eventHandler)
    {
        // With no target there is nothing to hold weakly, so the wrapper ignores the target
        // argument and keeps the original delegate.
        if (eventHandler.Target == null)
        {
            return (t, s, a) => eventHandler(s, a);
        }
        // The key uses the target's runtime type, so two instances of one class handling the same
        // method share one compiled delegate.
        var key = new CallbackKey(eventHandler.Target.GetType(), eventHandler.Method);
        lock (Callbacks)
        {
            if (!Callbacks.TryGetValue(key, out var result))
            {
                var targetExpression = Expression.Parameter(typeof(object), "target");
                var senderExpression = Expression.Parameter(typeof(object), "sender");
                var valueExpression = Expression.Parameter(typeof(TEventArgs), "args");
                // The result is (target, sender, args) => ((RuntimeType)target).Method(sender,
                // args), built as an expression tree and compiled.
                var expression = Expression.Lambda<CallbackDelegate>(Expression.Call(Expression.Convert(targetExpression, eventHandler.Target.GetType()), eventHandler.Method, senderExpression, valueExpression), targetExpression, senderExpression, valueExpression);
                Callbacks[key] = result = expression.Compile();
            }
            return result;
        }
    }
    private record Handler(WeakReference TargetReference, MethodInfo Method, CallbackDelegate Callback);
    private record CallbackKey(Type Type, MethodInfo Method);
    private List<Handler> Handlers = new List<Handler>();
    /// <summary>
    /// Collected targets are counted until the next add, remove or Raise prunes them.
    /// </summary>
    public int Count()
    {
        lock (Handlers)
        {
            return Handlers.Count;
        }
    }
    public void AddListener(EventHandler<TEventArgs> eventHandler) => InternalAddListener(eventHandler);
    private Handler InternalAddListener(EventHandler<TEventArgs> eventHandler)
    {
        lock (Handlers)
        {
            Handlers.RemoveAll(t => t.TargetReference?.IsAlive == false);
            var callback = GetOrCreateCallback(eventHandler);
            // Adding the same handler twice stores two entries, and each removal takes out only
            // one of them.
            var handler = new Handler(eventHandler.Target == null ? null : new WeakReference(eventHandler.Target), eventHandler.Method, callback);
            Handlers.Add(handler);
            return handler;
        }
    }
    public void RemoveListener(EventHandler<TEventArgs> handler) => InternalRemoveListener(handler.Target, handler.Method);
    private void InternalRemoveListener(object target, MethodInfo method)
    {
        lock (Handlers)
        {
            // A handler with a target matches only while its target is alive and is the same
            // object. A handler without a target matches only entries with no reference.
            var found = Handlers.FirstOrDefault(h => target != null ? h.TargetReference?.Target == target && h.Method == method : h.TargetReference == null && h.Method == method);
            if (found != null)
            {
                Handlers.Remove(found);
            }
            Handlers.RemoveAll(t => t.TargetReference?.IsAlive == false);
        }
    }
    public IDisposable Subscribe(EventHandler<TEventArgs> eventHandler)
    {
        var handler = InternalAddListener(eventHandler);
        // Dispose removes the first matching entry, not necessarily the one added here. It does
        // nothing once the target has been collected.
        return new WeakEventUnsubscribeProxy(this, handler.TargetReference, handler.Method);
    }
    private class WeakEventUnsubscribeProxy : IDisposable
    {
        private WeakEventHandlerCollection<TEventArgs> Collection;
        private WeakReference TargetReference;
        private MethodInfo Method;
        public WeakEventUnsubscribeProxy(WeakEventHandlerCollection<TEventArgs> collection, WeakReference targetReference, MethodInfo method)
        {
            Collection = collection;
            TargetReference = targetReference;
            Method = method;
        }
        public void Dispose()
        {
            if (TargetReference == null)
            {
                Collection.InternalRemoveListener(null, Method);
            }
            else
            {
                var target = TargetReference.Target;
                if (target != null)
                {
                    Collection.InternalRemoveListener(target, Method);
                }
            }
        }
    }
    private List<Handler> GetHandlers()
    {
        lock (Handlers)
        {
            // Raise works on this copy, so handlers can subscribe or unsubscribe while it runs,
            // and the lock is not held during the callbacks.
            return Handlers.ToList();
        }
    }
    public void Raise(object sender, TEventArgs args)
    {
        var handlers = GetHandlers();
        foreach (var handler in handlers)
        {
            if (handler.TargetReference == null)
            {
                handler.Callback(null, sender, args);
                continue;
            }
            // Reading Target into a local keeps the object alive for the duration of the call.
            var target = handler.TargetReference.Target;
            if (target == null)
            {
                continue;
            }
            handler.Callback(target, sender, args);
        }
        lock (Handlers)
        {
            Handlers.RemoveAll(t => t.TargetReference?.IsAlive == false);
        }
    }
}
