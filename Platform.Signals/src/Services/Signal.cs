/*
 * Synchronous counterpart of the async signal, running every stage on the calling thread. Raise
 * calls, in order, the delegates on the private SignalEvent, the container-resolved sync handlers
 * followed by dual handlers, and then the weakly held delegates. Subscribe, Wait,
 * ToAsyncEnumerable and ToAsyncQueue attach through SignalEvent, so they observe only the first
 * stage.
 */
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Events;
using Platform.Logging;
using Platform.Signals.Models;

namespace Platform.Signals.Services;

[Singleton(typeof(ISignal<>))]
internal class Signal<TEventArgs> : ISignal<TEventArgs>
{
    private readonly ILogger Logger;
    private readonly Lazy<IEnumerable<ISignalHandler<TEventArgs>>> SyncHandlers;
    private readonly Lazy<IEnumerable<IDualSignalHandler<TEventArgs>>> DualHandlers;

    /// <summary>
    /// Set on the first Raise to a deferred concatenation of sync then dual handlers, which reads
    /// both lazily resolved sequences again on each enumeration.
    /// </summary>
    private IEnumerable<ISignalHandler<TEventArgs>>? Handlers;

    public Signal(IBulkLogger<AsyncSignal<TEventArgs>> logger,
        Lazy<IEnumerable<ISignalHandler<TEventArgs>>> syncHandlers,
        Lazy<IEnumerable<IDualSignalHandler<TEventArgs>>> dualHandlers
    )
    {
        Logger = logger;
        SyncHandlers = syncHandlers;
        DualHandlers = dualHandlers;
    }

    public void Raise(object? sender, TEventArgs e)
    {
        // The local copy and GetInvocationList fix the delegates for this raise. An exception
        // thrown by any handler propagates out of Raise and skips every later handler.
        var serviceHandlers = SignalEvent;
        if (serviceHandlers is not null)
        {
            var raisers = serviceHandlers.GetInvocationList();
            Logger.Information($"Signal raising {raisers.Count()} event handlers for {e}");
            foreach (EventHandler<TEventArgs> handler in raisers)
            {
                Logger.Trace($"Signal raising event handler on {handler.Target?.GetType().Name} for {e}");
                handler(sender, e);
                Logger.Trace($"Signal raised event handler on {handler.Target?.GetType().Name} for {e}");
            }

            Logger.Debug($"Signal Raised {raisers.Count()} event handlers for {e}");
        }

        Handlers ??= SyncHandlers.Value.Concat(DualHandlers.Value);
        if (Handlers.Any())
        {
            Logger.Information($"Signal raising {Handlers.Count()} handlers for {e}");
            foreach (var handler in Handlers)
            {
                Logger.Trace("Signal raising handler " + handler.GetType().Name);
                handler.OnSignal(sender, e);
                Logger.Trace("Signal raised handler " + handler.GetType().Name);
            }

            Logger.Debug($"Signal raised {Handlers.Count()} handlers for {e}");
        }

        Logger.Information($"Signal raising {Handlers.Count()} weak handlers for {e}");
        WeakSignalEvents.Raise(sender, e);
    }

    private WeakEventHandlerCollection<TEventArgs> WeakSignalEvents = new();
    private event EventHandler<TEventArgs>? SignalEvent;

    public void AddHandler(EventHandler<TEventArgs> callback) => SignalEvent += callback;
    public void RemoveHandler(EventHandler<TEventArgs> callback) => SignalEvent -= callback;
    public IDisposable Subscribe(EventHandler<TEventArgs> callback)
    {
        return Event.Subscribe<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, callback);
    }

    public void AddWeakHandler(EventHandler<TEventArgs> callback) => WeakSignalEvents.AddListener(callback);
    public void RemoveWeakHandler(EventHandler<TEventArgs> callback) => WeakSignalEvents.RemoveListener(callback);
    public IDisposable SubscribeWeak(EventHandler<TEventArgs> callback)
    {
        return WeakSignalEvents.Subscribe(callback);
    }

    /// <summary>
    /// Blocks until the next raise of SignalEvent and returns its event args. The lambdas give the
    /// helper the private event's add and remove.
    /// </summary>
    public TEventArgs Wait()
    {
        return Event.Wait<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s);
    }

    public TEventArgs Wait(TimeSpan timeout)
    {
        return Event.Wait<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, timeout);
    }

    public IAsyncEnumerable<TEventArgs> ToAsyncEnumerable(CancellationToken cancellationToken)
    {
        // Uses the SyncEvent helper rather than Event, because SignalEvent holds synchronous
        // EventHandler delegates.
        return SyncEvent.ToAsyncEnumerable<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, cancellationToken);
    }

    public IAsyncEventQueue<TEventArgs> ToAsyncQueue() => SyncEvent.ToAsyncQueue<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, null);
}
