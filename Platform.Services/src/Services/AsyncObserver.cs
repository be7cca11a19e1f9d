/*
 * Exposes only the publish side of an injected IAsyncSubject, passing each notification and token
 * straight to the matching serial or parallel method.
 */
using Platform.DependencyInjection;
using Platform.Obsolete;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services
{
    [Singleton(typeof(IAsyncObserver<>))]
    [Obsolete("Use AsyncEventHandler")]
    public class AsyncObserver<TNotification> : IAsyncObserver<TNotification>
    {
        private readonly IAsyncSubject<TNotification> Subject;

        public AsyncObserver(IAsyncSubject<TNotification> subject)
        {
            Subject = subject;
        }


        public Task PublishParallelAsync(TNotification notification, CancellationToken cancellationToken)
        {
            return Subject.PublishParallelAsync(notification, cancellationToken);
        }

        /// <summary>
        /// With AsyncSubject behind it, serial publishing awaits each callback in turn and stops at
        /// the first failure, while parallel publishing starts them all.
        /// </summary>
        public Task PublishSerialAsync(TNotification notification, CancellationToken cancellationToken)
        {
            return Subject.PublishSerialAsync(notification, cancellationToken);
        }


    }
}
