/*
 * Exposes only the subscribe side of an injected IAsyncSubject, forwarding both overloads
 * unchanged, so callers can listen but cannot publish.
 */
using Platform.DependencyInjection;
using Platform.Obsolete;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    [Singleton(typeof(IAsyncObservable<>))]
    [Obsolete("Use AsyncEventHandler")]
    public class AsyncObservable<TNotification> : IAsyncObservable<TNotification>
    {
        private readonly IAsyncSubject<TNotification> Subject;

        public AsyncObservable(IAsyncSubject<TNotification> subject)
        {
            Subject = subject;
        }


        public IDisposable Subscribe(Func<TNotification, CancellationToken, Task> callback)
        {
            return Subject.Subscribe(callback);
        }

        /// <summary>
        /// With AsyncSubject behind it, this subscription returns no handle and ends only when
        /// cancellationToken is cancelled.
        /// </summary>
        public void Subscribe(Func<TNotification, CancellationToken, Task> callback, CancellationToken cancellationToken)
        {
            Subject.Subscribe(callback, cancellationToken);
        }


    }
}
