/*
 * Declares the asynchronous signal contracts. A handler interface receives a sender, a payload and
 * a cancellation token. The signal interface lets callers raise a payload, register strong or weak
 * AsyncEventHandler callbacks, wait for the next payload with an optional timeout, or read
 * payloads as an async stream or queue.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Events;
namespace Platform.Signals;
public interface IAsyncSignalHandler<TEventArgs>
{
    Task OnSignalAsync(object sender, TEventArgs signal, CancellationToken cancellationToken);
}
public interface IAsyncSignal<TEventArgs>
{
    Task RaiseAsync(object sender, TEventArgs e, CancellationToken cancellationToken);
    void AddHandler(AsyncEventHandler<TEventArgs> callback);
    void RemoveHandler(AsyncEventHandler<TEventArgs> callback);
    IDisposable Subscribe(AsyncEventHandler<TEventArgs> callback);
    void AddWeakHandler(AsyncEventHandler<TEventArgs> callback);
    void RemoveWeakHandler(AsyncEventHandler<TEventArgs> callback);
    IDisposable SubscribeWeak(AsyncEventHandler<TEventArgs> callback);
    /// <summary>
    /// Both overloads of WaitAsync return only the payload; the sender passed to RaiseAsync is not
    /// part of the result.
    /// </summary>
    Task<TEventArgs> WaitAsync(CancellationToken cancellationToken);
    Task<TEventArgs> WaitAsync(TimeSpan timeout, CancellationToken cancellationToken);
    IAsyncEnumerable<TEventArgs> ToAsyncEnumerable(CancellationToken cancellationToken);
    IAsyncEventQueue<TEventArgs> ToAsyncQueue();
}
