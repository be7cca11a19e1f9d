/*
 * Delivers event arguments of one type, synchronously, to two groups of receivers: callbacks
 * attached at runtime to a private event, and handler objects passed to the constructor. Raise
 * calls the attached callbacks first, then each handler. AddHandler, RemoveHandler, Subscribe,
 * Wait and ToAsyncEnumerable all attach to and detach from that same private event through add and
 * remove lambdas.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Events;
using System.Runtime.CompilerServices;

namespace Platform.Signals;

/// <summary>
/// Signal
/// </summary>
/// <typeparam name="TEventArgs">event args type</typeparam>
[Singleton(new[] { typeof(ISignal<>) })]
internal class Signal<TEventArgs> : ISignal<TEventArgs>
{
    /// <summary>
    /// Event
    /// </summary>
    private event EventHandler<TEventArgs>? SignalEvent;

    /// <summary>
    /// Handlers
    /// </summary>
    private readonly IEnumerable<ISignalHandler<TEventArgs>> Handlers;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="handlers">signal handlers</param>
    public Signal(IEnumerable<ISignalHandler<TEventArgs>> handlers)
    {
        // The sequence is stored as given and walked again on every Raise.
        Handlers = handlers;
    }

    /// <inheritdoc/>
    public void Raise(object sender, TEventArgs e)
    {
        // The event is null when nothing is attached, and then only the handlers run. Callbacks
        // run in the order they were attached, on the caller's thread. An exception from one skips
        // the later callbacks and every handler.
        SignalEvent?.Invoke(sender, e);
        foreach (var handler in Handlers)
        {
            // Handlers run one after another in the sequence's order. An exception ends the loop
            // and leaves Raise.
            handler.OnSignal(sender, e);
        }
    }

    /// <inheritdoc/>
    public void AddHandler(EventHandler<TEventArgs> callback) => SignalEvent += callback;

    /// <inheritdoc/>
    public void RemoveHandler(EventHandler<TEventArgs> callback) => SignalEvent -= callback;

    /// <inheritdoc/>
    public IDisposable Subscribe(EventHandler<TEventArgs> callback) => Event.Subscribe(s => SignalEvent += s, s => SignalEvent -= s, callback);

    /// <inheritdoc/>
    public TEventArgs Wait() => Event.Wait<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s);

    /// <inheritdoc/>
    public TEventArgs Wait(TimeSpan timeout) => Event.Wait<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, timeout);

    /// <inheritdoc/>
    public IAsyncEnumerable<TEventArgs> ToAsyncEnumerable(CancellationToken cancellationToken) => SyncEvent.ToAsyncEnumerable<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, cancellationToken);
}
