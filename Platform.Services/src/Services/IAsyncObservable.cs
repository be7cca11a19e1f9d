/*
 * Contract for subscribing an asynchronous callback, ended by disposing the returned handle or by
 * cancelling a token.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    [Obsolete("Use AsyncEventHandler")]
    public interface IAsyncObservable<TItem>
    {
        IDisposable Subscribe(Func<TItem, CancellationToken, Task> callback);
        void Subscribe(Func<TItem, CancellationToken, Task> callback, CancellationToken cancellationToken);
    }
}
