/*
 * Gives one entry point for raising, waiting on and subscribing to signals of any event type,
 * delegating every call to a signal obtained from the injected factory for that type. EventHandler
 * overloads go through CreateSignal and AsyncEventHandler overloads through CreateAsyncSignal. The
 * factory is the only state kept here, and a signal is requested afresh on every call, so a Raise
 * reaches a Wait or a handler only if the factory returns the same signal for that event type each
 * time.
 */
using Platform.DependencyInjection;
using Platform.Events;
using Platform.Signals.Models;
namespace Platform.Signals.Services;
[Singleton(typeof(ISignalService))]
internal class SignalService : ISignalService
{
    /// <summary>
    /// The only field; no signals are stored in this class.
    /// </summary>
    private readonly ISignalFactory SignalServiceFactory;
    public SignalService(ISignalFactory signalServiceFactory)
    {
        SignalServiceFactory = signalServiceFactory;
    }
    /// <inheritdoc />
    public void Raise<TEventArgs>(object sender, TEventArgs e)
    {
        // The type parameter alone chooses which signal is raised; sender and e are passed on
        // unchanged.
        SignalServiceFactory.CreateSignal<TEventArgs>().Raise(sender, e);
    }
    /// <inheritdoc />
    public TEventArgs Wait<TEventArgs>()
    {
        // Returns the argument produced by the signal's Wait; the type parameter chooses which
        // signal is waited on.
        return SignalServiceFactory.CreateSignal<TEventArgs>().Wait();
    }
    /// <inheritdoc />
    public TEventArgs Wait<TEventArgs>(TimeSpan timeout)
    {
        return SignalServiceFactory.CreateSignal<TEventArgs>().Wait(timeout);
    }
    /// <inheritdoc />
    public void AddHandler<TEventArgs>(EventHandler<TEventArgs> callback)
    {
        SignalServiceFactory.CreateSignal<TEventArgs>().AddHandler(callback);
    }
    /// <inheritdoc />
    public void RemoveHandler<TEventArgs>(EventHandler<TEventArgs> callback)
    {
        SignalServiceFactory.CreateSignal<TEventArgs>().RemoveHandler(callback);
    }
    /// <inheritdoc />
    public IDisposable Subscribe<TEventArgs>(EventHandler<TEventArgs> callback)
    {
        // The IDisposable comes straight from the signal, and disposing it is how this
        // subscription is undone.
        return SignalServiceFactory.CreateSignal<TEventArgs>().Subscribe(callback);
    }
    /// <inheritdoc />
    public void AddWeakHandler<TEventArgs>(EventHandler<TEventArgs> callback)
    {
        SignalServiceFactory.CreateSignal<TEventArgs>().AddWeakHandler(callback);
    }
    /// <inheritdoc />
    public void RemoveWeakHandler<TEventArgs>(EventHandler<TEventArgs> callback)
    {
        SignalServiceFactory.CreateSignal<TEventArgs>().RemoveWeakHandler(callback);
    }
    /// <inheritdoc />
    public IDisposable SubscribeWeak<TEventArgs>(EventHandler<TEventArgs> callback)
    {
        return SignalServiceFactory.CreateSignal<TEventArgs>().SubscribeWeak(callback);
    }
    /// <inheritdoc />
    public IAsyncEventQueue<TEventArgs> SyncToQueue<TEventArgs>()
    {
        // The two queue methods differ only in whether the queue is built from the synchronous or
        // the asynchronous signal of the type.
        var signal = SignalServiceFactory.CreateSignal<TEventArgs>();
        return signal.ToAsyncQueue();
    }
    /// <inheritdoc />
    public Task RaiseAsync<TEventArgs>(object sender, TEventArgs e, CancellationToken cancellationToken)
    {
        // The task is returned without awaiting, so exceptions from handlers surface to whoever
        // awaits it.
        return SignalServiceFactory.CreateAsyncSignal<TEventArgs>().RaiseAsync(sender, e, cancellationToken);
    }
    /// <inheritdoc />
    public Task<TEventArgs> WaitAsync<TEventArgs>(CancellationToken cancellationToken)
    {
        return SignalServiceFactory.CreateAsyncSignal<TEventArgs>().WaitAsync(cancellationToken);
    }
    /// <inheritdoc />
    public Task<TEventArgs> WaitAsync<TEventArgs>(TimeSpan timeout, CancellationToken cancellationToken)
    {
        // Both timeout and token are passed through; how they combine is up to the async signal.
        return SignalServiceFactory.CreateAsyncSignal<TEventArgs>().WaitAsync(timeout, cancellationToken);
    }
    /// <inheritdoc />
    public void AddHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback)
    {
        // Chosen over the EventHandler overload by the delegate type, so the callback is
        // registered on the async signal rather than the synchronous one.
        SignalServiceFactory.CreateAsyncSignal<TEventArgs>().AddHandler(callback);
    }
    /// <inheritdoc />
    public void RemoveHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback)
    {
        SignalServiceFactory.CreateAsyncSignal<TEventArgs>().RemoveHandler(callback);
    }
    /// <inheritdoc />
    public IDisposable SubscribeAsync<TEventArgs>(AsyncEventHandler<TEventArgs> callback)
    {
        return SignalServiceFactory.CreateAsyncSignal<TEventArgs>().Subscribe(callback);
    }
    /// <inheritdoc />
    public void AddWeakHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback)
    {
        SignalServiceFactory.CreateAsyncSignal<TEventArgs>().AddWeakHandler(callback);
    }
    /// <inheritdoc />
    public void RemoveWeakHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback)
    {
        SignalServiceFactory.CreateAsyncSignal<TEventArgs>().RemoveWeakHandler(callback);
    }
    /// <inheritdoc />
    public IDisposable SubscribeWeakAsync<TEventArgs>(AsyncEventHandler<TEventArgs> callback)
    {
        return SignalServiceFactory.CreateAsyncSignal<TEventArgs>().SubscribeWeak(callback);
    }
    /// <inheritdoc />
    public IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(CancellationToken cancellationToken)
    {
        // The token is given when the sequence is created, not per enumeration.
        return SignalServiceFactory.CreateAsyncSignal<TEventArgs>().ToAsyncEnumerable(cancellationToken);
    }
    /// <inheritdoc />
    public IAsyncEventQueue<TEventArgs> AsyncToQueue<TEventArgs>()
    {
        var signal = SignalServiceFactory.CreateAsyncSignal<TEventArgs>();
        return signal.ToAsyncQueue();
    }
}
