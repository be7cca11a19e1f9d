/*
 * Waits for the first message from one or more observables and returns its content decoded as R.
 * The constructor subscribes this object to every source given, and the three observer callbacks
 * complete one shared TaskCompletionSource: a message gives a result or a remote error, an error
 * faults it, and completion cancels it. Only the first of these counts, since each uses a Try
 * method. WaitAsync awaits that task until it completes or the token is cancelled, and Dispose
 * ends all subscriptions.
 */
using Platform.MessageBus.Models;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.MessageBus
{
    public class MessageBusObservableWaiter<R> : IObserver<IncomingMessage>, IDisposable
    {
        private IDisposable[]? Subscriptions;

        /// <summary>
        /// Continuations run asynchronously, so code awaiting the result does not run inline on the
        /// thread that delivers the message.
        /// </summary>
        public TaskCompletionSource<R?> TaskCompletionSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly IMessageBus? MessageBus;

        public MessageBusObservableWaiter(IMessageBus messageBus, params IObservable<IncomingMessage>[] observable)
        {
            MessageBus = messageBus;
            Subscriptions = observable.Select(o => o.Subscribe(this)).ToArray();
        }

        public void Dispose()
        {
            foreach(IDisposable subscription in Subscriptions!)
                subscription.Dispose();
        }

        public void OnCompleted()
        {
            TaskCompletionSource.TrySetCanceled();
        }

        public void OnError(Exception error)
        {
            TaskCompletionSource.TrySetException(error);
        }

        public void OnNext(IncomingMessage response)
        {
            MessageHeader? header = response.MessageHeader;
            if(!String.IsNullOrEmpty(header?.ErrorType))
            {
                // With an error header the task faults here, and the TrySetResult below then has
                // no effect because the task is already complete.
                TaskCompletionSource.TrySetException(new MessageBusRemoteErrorException(header?.ErrorType!, header?.ErrorMessage));
            }
            R content = response.GetContent<R>()!;
            TaskCompletionSource.TrySetResult(content);
        }

        public async Task<R?> WaitAsync(CancellationToken cancellationToken)
        {
            // The registration lives only for the await, so a cancel that arrives after completion
            // changes nothing.
            using(CancellationTokenRegistration registration = cancellationToken.Register(() => { TaskCompletionSource.TrySetCanceled();} ))
            {
                     return await TaskCompletionSource.Task;
            }
        }
    }
}
