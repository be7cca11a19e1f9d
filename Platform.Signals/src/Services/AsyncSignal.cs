/*
 * Raises one typed async signal to four kinds of listeners in a fixed order, awaiting each in
 * turn. First come delegates on the private SignalEvent, then container-resolved async handlers
 * followed by dual handlers, then weakly held delegates. Subscribe, the WaitAsync overloads,
 * ToAsyncEnumerable and ToAsyncQueue all attach through SignalEvent, so they observe only the
 * first stage. The generic WaitAsync runs a caller's callback once at once and again on each
 * raise, until the callback marks a result finished.
 */
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Events;
using Platform.Logging;
using Platform.Signals.Models;

namespace Platform.Signals.Services;

[Singleton(typeof(IAsyncSignal<>))]
internal class AsyncSignal<TEventArgs> : IAsyncSignal<TEventArgs>
{
    private readonly ILogger Logger;
    /// <summary>
    /// Lazy, so the handler services are resolved on the first raise rather than in the
    /// constructor.
    /// </summary>
    private readonly Lazy<IEnumerable<IAsyncSignalHandler<TEventArgs>>> AsyncHandlers;
    private readonly Lazy<IEnumerable<IDualSignalHandler<TEventArgs>>> DualHandlers;

    /// <summary>
    /// Set on the first raise to a deferred concatenation, which reads both lazily resolved
    /// sequences again on each enumeration.
    /// </summary>
    private IEnumerable<IAsyncSignalHandler<TEventArgs>>? Handlers;

    public AsyncSignal(IBulkLogger<AsyncSignal<TEventArgs>> logger,
        Lazy<IEnumerable<IAsyncSignalHandler<TEventArgs>>> asyncHandlers,
        Lazy<IEnumerable<IDualSignalHandler<TEventArgs>>> dualHandlers

    )
    {
        Logger = logger;
        AsyncHandlers = asyncHandlers;
        DualHandlers = dualHandlers;
    }

    public async Task RaiseAsync(object? sender, TEventArgs e, CancellationToken cancellationToken)
    {
        // The local copy and GetInvocationList fix the delegates for this raise, so handlers added
        // or removed meanwhile affect only later raises. An exception from any awaited handler
        // propagates and skips every later handler and stage.
        var serviceHandlers = SignalEvent;
        if (serviceHandlers is not null)
        {
            var raisers = serviceHandlers.GetInvocationList();
            Logger.Information($"Signal raising {raisers.Count()} async event handlers for {e}");
            foreach (AsyncEventHandler<TEventArgs> handler in raisers)
            {
                Logger.Trace($"Signal raising async event handler on {handler.Target?.GetType().Name} for {e}");
                // A handler may return null instead of a task; that case is not awaited.
                var task = handler.Invoke(sender, e, cancellationToken);
                if (task is not null)
                {
                    await task;
                }

                Logger.Trace($"Signal raised async event handler on {handler.Target?.GetType().Name} for {e}");
            }

            Logger.Debug($"Signal raised {raisers.Count()} async event handlers for {e}");
        }

        Handlers ??= AsyncHandlers.Value.Concat(DualHandlers.Value);
        if (Handlers.Any())
        {
            Logger.Information($"Signal raising {Handlers.Count()} async handlers for {e}");
            foreach (var handler in Handlers)
            {
                Logger.Trace("Signal raising async handler " + handler.GetType().Name);
                await handler.OnSignalAsync(sender, e, cancellationToken);
                Logger.Trace("Signal raised async handler " + handler.GetType().Name);
            }

            Logger.Debug($"Signal raised {Handlers.Count()} async handlers for {e}");
        }

        Logger.Information($"Signal raising {WeakSignalEvents.Count()} weak async handlers for {e}");
        await WeakSignalEvents.RaiseAsync(sender, e, cancellationToken);
    }

    private WeakAsyncEventHandlerCollection<TEventArgs> WeakSignalEvents = new();
    private event AsyncEventHandler<TEventArgs>? SignalEvent;

    public void AddHandler(AsyncEventHandler<TEventArgs> callback) => SignalEvent += callback;
    public void RemoveHandler(AsyncEventHandler<TEventArgs> callback) => SignalEvent -= callback;
    public IDisposable Subscribe(AsyncEventHandler<TEventArgs> callback)
    {
        return Event.SubscribeAsync<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, callback);
    }

    public void AddWeakHandler(AsyncEventHandler<TEventArgs> callback) => WeakSignalEvents.AddListener(callback);
    public void RemoveWeakHandler(AsyncEventHandler<TEventArgs> callback) => WeakSignalEvents.RemoveListener(callback);
    public IDisposable SubscribeWeak(AsyncEventHandler<TEventArgs> callback)
    {
        return WeakSignalEvents.Subscribe(callback);
    }

    public Task<TEventArgs> WaitAsync(CancellationToken cancellationToken)
    {
        return Event.WaitAsync<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, cancellationToken);
    }

    public Task<TEventArgs> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken)
    {
        return Event.WaitAsync<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, timeout, cancellationToken);
    }

    public IAsyncEnumerable<TEventArgs> ToAsyncEnumerable(CancellationToken cancellationToken)
    {
        return Event.ToAsyncEnumerable<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, null, cancellationToken);
    }

    public IAsyncEventQueue<TEventArgs> ToAsyncQueue() => Event.ToAsyncQueue<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, null);

    public async Task<TResult> WaitAsync<TResult>(Func<SignalWaitArguments<TEventArgs, TResult>, Task> callbackAsync, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Continuations run asynchronously, so the raise that completes the wait does not run the
        // waiter's code inline.
        var tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Cancelling the caller's token cancels the wait, and the timeout faults it with
        // TimeoutException. Every completion path uses a Try call, so the first one wins and later
        // ones are ignored.
        using var cancellation = cancellationToken.CreateCallbackWithTimeout(timeout, () => tcs.TrySetCanceled(), () => tcs.TrySetException(new TimeoutException()));
        // Runs on each raise with the sender, the event args and a token linked to both the
        // raise's token and the wait's cancellation. An exception faults the wait only if that
        // linked token is not already cancelled.
        async Task Callback(object? s, TEventArgs e, CancellationToken c)
        {
            using var source = CancellationTokenSource.CreateLinkedTokenSource(c, cancellation.CancellationToken);
            var args = new SignalWaitArguments<TEventArgs, TResult>(s, e, source.Token);
            try
            {
                await callbackAsync(args);
                if (args.IsFinished)
                {
                    tcs.TrySetResult(args.Result!);
                }
            }
            catch (Exception exception)
            {
                if (!source.IsCancellationRequested)
                {
                    tcs.TrySetException(exception);
                }
            }
        }

        // Subscribing before the first callback run means a raise during that run is still seen.
        // Both usings dispose on return, detaching Callback and ending the timeout.
        using var subscription = Subscribe(Callback);
        // The first run carries only the wait's token, with no sender or event args. If it
        // finishes, the result is returned without any raise.
        var args = new SignalWaitArguments<TEventArgs, TResult>(cancellation.CancellationToken);
        try
        {
            await callbackAsync(args);
            if (args.IsFinished)
            {
                tcs.TrySetResult(args.Result!);
            }
        }
        catch (Exception exception)
        {
            if (!cancellation.CancellationToken.IsCancellationRequested)
            {
                tcs.TrySetException(exception);
            }
        }

        return await tcs.Task;
    }
}
