/*
 * Keeps a lock-guarded list of asynchronous callbacks and publishes notifications to them. Each
 * subscription is a nested AsyncObserver that adds itself to the list when constructed and removes
 * itself on Dispose or when its token is cancelled. Publishing copies the list under the lock and
 * then runs callbacks from the copy, one at a time or all at once, so subscribing or unsubscribing
 * during a publish affects only later publishes.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;
using Platform.Obsolete;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    [Singleton(typeof(IAsyncSubject<>))]
    [Obsolete("Use AsyncEventHandler")]
    public class AsyncSubject<TNotification> : IAsyncSubject<TNotification>
    {
        /// <summary>
        /// Guarded by locking on the list itself; only AddListener, RemoveListener and GetListeners
        /// touch it.
        /// </summary>
        private List<AsyncObserver> Listeners = new List<AsyncObserver>();

        private class AsyncObserver : IDisposable
        {
            /// <summary>
            /// Makes a second Dispose, such as a cancellation after manual disposal, return without
            /// removing again.
            /// </summary>
            bool IsDisposed = false;


            private readonly AsyncSubject<TNotification> Service;
            private readonly Func<TNotification, CancellationToken, Task> Callback;
            private readonly CancellationTokenRegistration? CancellationRegistration;

            public AsyncObserver(AsyncSubject<TNotification> service, Func<TNotification, CancellationToken, Task> callback)
            {
                Service = service;
                Callback = callback;
                Service.AddListener(this);
            }

            public AsyncObserver(AsyncSubject<TNotification> service, Func<TNotification, CancellationToken, Task> callback, CancellationToken cancellationToken)
            {
                Service = service;
                Callback = callback;
                Service.AddListener(this);
                // If the token is already cancelled, Register runs Dispose at once, so the
                // listener is added and immediately removed.
                CancellationRegistration = cancellationToken.Register(Dispose);
            }

            public Task RunAsync(TNotification notification, CancellationToken cancellationToken)
            {
                return Callback(notification, cancellationToken);
            }

            public void Dispose()
            {
                if (IsDisposed)
                    return;
                this.IsDisposed = true;
                Service.RemoveListener(this);
                CancellationRegistration?.Dispose();
            }
        }

        private void AddListener(AsyncObserver listener)
        {
            lock (Listeners)
                Listeners.Add(listener);
        }

        private void RemoveListener(AsyncObserver listener)
        {
            lock (Listeners)
                Listeners.Remove(listener);
        }


        /// <summary>
        /// Returns a copy so callbacks run without holding the lock.
        /// </summary>
        private AsyncObserver[] GetListeners()
        {
            lock (Listeners)
                return Listeners.ToArray();
        }

        public IDisposable Subscribe(Func<TNotification, CancellationToken, Task> callback)
        {
            return new AsyncObserver(this, callback);
        }

        public void Subscribe(Func<TNotification, CancellationToken, Task> callback, CancellationToken cancellationToken)
        {
            // The observer is discarded, so only cancelling the token ends this subscription.
            _ = new AsyncObserver(this, callback, cancellationToken);
        }



        public async Task PublishSerialAsync(TNotification notification, CancellationToken cancellationToken)
        {
            var listeners = GetListeners();
            foreach (var listener in listeners)
            {
                // Runs in subscription order; an exception ends the loop and later listeners are
                // skipped.
                await listener.RunAsync(notification, cancellationToken);
            }
        }

        public async Task PublishParallelAsync(TNotification notification, CancellationToken cancellationToken)
        {
            var listeners = GetListeners();
            // ToList invokes every callback before waiting; with no listeners WhenAll completes at
            // once.
            await Task.WhenAll(listeners.Select(l => l.RunAsync(notification, cancellationToken)).ToList());
        }



    }
}
