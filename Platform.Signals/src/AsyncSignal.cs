using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Events;
using System.Runtime.CompilerServices;

namespace Platform.Signals;

/// <summary>
/// Asynchronous Signal
/// </summary>
/// <typeparam name="TEventArgs">event args type</typeparam>
[Singleton(new[] { typeof(IAsyncSignal<>) })]
internal class AsyncSignal<TEventArgs> : IAsyncSignal<TEventArgs>
{
    /// <summary>
    /// Event
    /// </summary>
    private event AsyncEventHandler<TEventArgs>? SignalEvent;

    /// <summary>
    /// Handlers
    /// </summary>
    private readonly IEnumerable<IAsyncSignalHandler<TEventArgs>> Handlers;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="handlers">asynchronous signal handlers</param>
    public AsyncSignal(IEnumerable<IAsyncSignalHandler<TEventArgs>> handlers)
    {
        // Handlers are captured once here. Because this class is registered as a singleton, the
        // same handler set serves every raise for this event args type.
        Handlers = handlers;
    }

    /// <inheritdoc/>
    public async Task RaiseAsync(object sender, TEventArgs e, CancellationToken cancellationToken)
    {
        // Each subscribed callback is invoked in turn and the tasks of all of them are awaited.
        var callbacks = SignalEvent?.GetInvocationList() ?? Array.Empty<Delegate>();
        var tasks = new Task[callbacks.Length];
        for (var i = 0; i < callbacks.Length; i++)
        {
            tasks[i] = ((AsyncEventHandler<TEventArgs>)callbacks[i])(sender, e, cancellationToken);
        }
        await Task.WhenAll(tasks);

        // Registered handlers run only after the subscribed callbacks' tasks complete. Each
        // handler is awaited before the next starts, so a faulted handler stops the rest.
        foreach (var handler in Handlers)
        {
            await handler.OnSignalAsync(sender, e, cancellationToken);
        }
    }

    /// <inheritdoc/>
    public void AddHandler(AsyncEventHandler<TEventArgs> callback) => SignalEvent += callback;

    /// <inheritdoc/>
    public void RemoveHandler(AsyncEventHandler<TEventArgs> callback) => SignalEvent -= callback;

    /// <inheritdoc/>
    public IDisposable Subscribe(AsyncEventHandler<TEventArgs> callback) => Event.Subscribe(s => SignalEvent += s, s => SignalEvent -= s, callback);

    /// <inheritdoc/>
    public Task<TEventArgs> WaitAsync(CancellationToken cancellationToken) => Event.WaitAsync<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, cancellationToken);

    /// <inheritdoc/>
    public Task<TEventArgs> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken) => Event.WaitAsync<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, timeout, cancellationToken);

    /// <inheritdoc/>
    public IAsyncEnumerable<TEventArgs> ToAsyncEnumerable(CancellationToken cancellationToken) => Event.ToAsyncEnumerable<TEventArgs>(s => SignalEvent += s, s => SignalEvent -= s, cancellationToken);
}
