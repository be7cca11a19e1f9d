/*
 * Passes each generic call to a signal resolved through the factory. Calls without a cancellation
 * token go to the synchronous signal, and those with one go to the asynchronous signal. The
 * exceptions are the EventHandler and AsyncEventHandler overloads of AddHandler and RemoveHandler,
 * which are chosen by delegate type. The two signal classes keep separate events. For example,
 * Wait<int>(token) completes only on RaiseAsync<int>, never on Raise<int>, and ToAsyncEnumerable
 * sees only asynchronous raises. A subscription made in one call reaches a later raise only if the
 * provider returns the same signal instance both times.
 */
using System;
using Platform.DependencyInjection;
using Platform.Events;
using System.Runtime.CompilerServices;
using Microsoft.Extensions.DependencyInjection;

namespace Platform.Signals;

/// <summary>
/// Signal Service
/// </summary>
[Singleton(new[] { typeof(ISignalService) })]
internal class SignalService : ISignalService
{
    /// <summary>
    /// Signal Factory
    /// </summary>
    private readonly ISignalFactory SignalServiceFactory;

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="signalServiceFactory">signal factory</param>
    public SignalService(ISignalFactory signalServiceFactory)
    {
        // No signal is stored. Every method resolves its signal again through the factory.
        SignalServiceFactory = signalServiceFactory;
    }

    /// <inheritdoc/>
    public void Raise<TEventArgs>(object sender, TEventArgs e) => SignalServiceFactory.CreateSignal<TEventArgs>().Raise(sender, e);

    /// <inheritdoc/>
    public Task RaiseAsync<TEventArgs>(object sender, TEventArgs e, CancellationToken cancellationToken) => SignalServiceFactory.CreateAsyncSignal<TEventArgs>().RaiseAsync(sender, e, cancellationToken);

    /// <inheritdoc/>
    public TEventArgs Wait<TEventArgs>() => SignalServiceFactory.CreateSignal<TEventArgs>().Wait();

    /// <inheritdoc/>
    public TEventArgs Wait<TEventArgs>(TimeSpan timeout) => SignalServiceFactory.CreateSignal<TEventArgs>().Wait(timeout);

    /// <inheritdoc/>
    public Task<TEventArgs> Wait<TEventArgs>(CancellationToken cancellationToken) => SignalServiceFactory.CreateAsyncSignal<TEventArgs>().WaitAsync(cancellationToken);

    /// <inheritdoc/>
    public Task<TEventArgs> Wait<TEventArgs>(TimeSpan timeout, CancellationToken cancellationToken) => SignalServiceFactory.CreateAsyncSignal<TEventArgs>().WaitAsync(timeout, cancellationToken);

    /// <inheritdoc/>
    public IDisposable Subscribe<TEventArgs>(EventHandler<TEventArgs> callback) => SignalServiceFactory.CreateSignal<TEventArgs>().Subscribe(callback);

    /// <inheritdoc/>
    public IDisposable SubscribeAsync<TEventArgs>(AsyncEventHandler<TEventArgs> callback) => SignalServiceFactory.CreateAsyncSignal<TEventArgs>().Subscribe(callback);

    /// <inheritdoc/>
    public void AddHandler<TEventArgs>(EventHandler<TEventArgs> callback) => SignalServiceFactory.CreateSignal<TEventArgs>().AddHandler(callback);

    /// <inheritdoc/>
    public void RemoveHandler<TEventArgs>(EventHandler<TEventArgs> callback) => SignalServiceFactory.CreateSignal<TEventArgs>().RemoveHandler(callback);

    /// <inheritdoc/>
    public void AddHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback) => SignalServiceFactory.CreateAsyncSignal<TEventArgs>().AddHandler(callback);

    /// <inheritdoc/>
    public void RemoveHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback) => SignalServiceFactory.CreateAsyncSignal<TEventArgs>().RemoveHandler(callback);

    /// <inheritdoc/>
    public IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(CancellationToken cancellationToken) => SignalServiceFactory.CreateAsyncSignal<TEventArgs>().ToAsyncEnumerable(cancellationToken);
}
