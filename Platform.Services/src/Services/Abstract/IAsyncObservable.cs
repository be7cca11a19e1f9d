/*
 * Declares subscribing an async, cancellable callback to items, either returning an IDisposable or
 * taking a CancellationToken instead.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services.Abstract;

public interface IAsyncObservable<TItem>
{
    IDisposable Subscribe(Func<TItem, CancellationToken, Task> callback);

    void Subscribe(Func<TItem, CancellationToken, Task> callback, CancellationToken cancellationToken);
}
