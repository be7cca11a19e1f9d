/*
 * Waits for the first message from one or more observables and keeps it undecoded. The constructor
 * subscribes to each source, and the observer callbacks complete a shared TaskCompletionSource
 * through its Try methods, so only the first callback decides the outcome. WaitAsync awaits it
 * with cancellation support, and Dispose ends the subscriptions.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    public class MessageBusObservableWaiter : IObserver<IncomingMessage>, IDisposable
    {
        private IDisposable[]? Subscriptions;

        public TaskCompletionSource<IncomingMessage?> TaskCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public MessageBusObservableWaiter(params IObservable<IncomingMessage>[] observable) => Subscriptions = observable.Select(o => o.Subscribe(this)).ToArray();

        public void Dispose()
        {  
            foreach(IDisposable subscription in Subscriptions!)
                subscription.Dispose();
        }

        public void OnCompleted()
        {
            // A source that completes before any message arrives ends the wait as cancelled.
            TaskCompletionSource.TrySetCanceled();
        }

        public void OnError(Exception error)
        {
            TaskCompletionSource.TrySetException(error);
        }

        public void OnNext(IncomingMessage response)
        {
            MessageHeader? header = response.MessageHeader;
            if(!String.IsNullOrEmpty(header?.ErrorType)) {
                TaskCompletionSource.TrySetException(new MessageBusRemoteErrorException(header?.ErrorType!, header?.ErrorMessage));
            }
            TaskCompletionSource.TrySetResult(response);
        }

        /// <summary>
        /// Returns no value, so the received message is read from the public TaskCompletionSource
        /// task after this completes.
        /// </summary>
        public async Task WaitAsync(CancellationToken cancellationToken)
        {
            using (CancellationTokenRegistration registration = cancellationToken.Register(() => { TaskCompletionSource.TrySetCanceled(); }))
            {
                await TaskCompletionSource.Task;
            }
        }
    }
}
