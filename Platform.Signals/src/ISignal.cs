/*
 * Declares the synchronous signal contracts together with a factory and a service. ISignalFactory
 * builds separate ISignal and IAsyncSignal instances for a payload type. ISignalService repeats
 * every operation of both signal kinds as a generic method. None of its methods takes a signal or
 * a name, so the type argument alone decides which signal an operation reaches.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Platform.Events;
namespace Platform.Signals;
public interface ISignalService
{
    void Raise<TEventArgs>(object sender, TEventArgs args);
    /// <summary>
    /// Wait returns the raised payload, not the sender; the overload with a TimeSpan bounds how
    /// long the caller blocks.
    /// </summary>
    TEventArgs Wait<TEventArgs>();
    TEventArgs Wait<TEventArgs>(TimeSpan timeout);
    void AddHandler<TEventArgs>(EventHandler<TEventArgs> callback);
    void RemoveHandler<TEventArgs>(EventHandler<TEventArgs> callback);
    IDisposable Subscribe<TEventArgs>(EventHandler<TEventArgs> callback);
    void AddWeakHandler<TEventArgs>(EventHandler<TEventArgs> callback);
    void RemoveWeakHandler<TEventArgs>(EventHandler<TEventArgs> callback);
    IDisposable SubscribeWeak<TEventArgs>(EventHandler<TEventArgs> callback);
    /// <summary>
    /// SyncToQueue and AsyncToQueue have the same parameters and return type, so they cannot be
    /// overloads; only the name separates the queue fed by the synchronous signal from the one fed
    /// by the asynchronous signal.
    /// </summary>
    IAsyncEventQueue<TEventArgs> SyncToQueue<TEventArgs>();
    Task RaiseAsync<TEventArgs>(object sender, TEventArgs e, CancellationToken cancellationToken);
    Task<TEventArgs> WaitAsync<TEventArgs>(CancellationToken cancellationToken);
    Task<TEventArgs> WaitAsync<TEventArgs>(TimeSpan timeout, CancellationToken cancellationToken);
    /// <summary>
    /// These overload the synchronous AddHandler, RemoveHandler, AddWeakHandler and
    /// RemoveWeakHandler, and are told apart only by the delegate type of the argument.
    /// </summary>
    void AddHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback);
    void RemoveHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback);
    IDisposable SubscribeAsync<TEventArgs>(AsyncEventHandler<TEventArgs> callback);
    void AddWeakHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback);
    void RemoveWeakHandler<TEventArgs>(AsyncEventHandler<TEventArgs> callback);
    IDisposable SubscribeWeakAsync<TEventArgs>(AsyncEventHandler<TEventArgs> callback);
    IAsyncEnumerable<TEventArgs> ToAsyncEnumerable<TEventArgs>(CancellationToken cancellationToken);
    IAsyncEventQueue<TEventArgs> AsyncToQueue<TEventArgs>();
}
public interface ISignalFactory
{
    ISignal<TEventArgs> CreateSignal<TEventArgs>();
    IAsyncSignal<TEventArgs> CreateAsyncSignal<TEventArgs>();
}
public interface ISignalHandler<TEventArgs>
{
    void OnSignal(object sender, TEventArgs signal);
}
public interface ISignal<TEventArgs>
{
    void Raise(object sender, TEventArgs e);
    void AddHandler(EventHandler<TEventArgs> callback);
    void RemoveHandler(EventHandler<TEventArgs> callback);
    IDisposable Subscribe(EventHandler<TEventArgs> callback);
    void AddWeakHandler(EventHandler<TEventArgs> callback);
    void RemoveWeakHandler(EventHandler<TEventArgs> callback);
    IDisposable SubscribeWeak(EventHandler<TEventArgs> callback);
    TEventArgs Wait();
    TEventArgs Wait(TimeSpan timeout);
    IAsyncEnumerable<TEventArgs> ToAsyncEnumerable(CancellationToken cancellationToken);
    IAsyncEventQueue<TEventArgs> ToAsyncQueue();
}
