using System;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    public static class TaskExtensions
    {
        /// <summary>
        /// If task completes first, return the result
        /// If cancellation happens first, throws OperationCanceledException
        /// </summary>
        public static async Task<T> WithCancellation<T>(this Task<T> task, CancellationToken cancellationToken)
        {
            // Asynchronous continuations keep the awaiting code from running inline on the thread
            // that cancels the token.
            var tcs = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(s => ((TaskCompletionSource<T>)s).TrySetResult(default), tcs))
            {
                // Whichever task finishes first wins; the original task is not cancelled and keeps
                // running after the exception is thrown.
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            // Only reached when the task has completed, so Result does not block; a faulted task
            // throws AggregateException here.
            return task.Result;
        }

        /// <summary>
        /// If task completes first, return the result
        /// If cancellation happens first, throws OperationCanceledException
        /// </summary>
        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (cancellationToken.Register(s => ((TaskCompletionSource<object>)s).TrySetResult(null), tcs))
            {
                // Completion of the task is awaited here; its exception is observed below, so a
                // faulted task makes this call throw.
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    throw new OperationCanceledException(cancellationToken);
                }
            }
            await task;
        }

        /// <summary>
        /// If task completes first, returns the result.
        /// If timeout is reached first, throws TimeoutException.
        /// </summary>
        public static async Task<T> WithTimeout<T>(this Task<T> task, TimeSpan timeout)
        {
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Disposing the timer once the race ends stops a late callback from firing.
            using (new TimeoutTimer(() => tcs.TrySetResult(null), timeout))
            {
                if (task != await Task.WhenAny(task, tcs.Task))
                {
                    throw new TimeoutException();
                }

                return task.Result;
            }
        }

        /// <summary>
        /// If task completes first or timeout is reached, returns the result true or false.
        /// </summary>
        public static async Task<bool> WithTimeout(this Task task, TimeSpan timeout)
        {
            var tcs = new TaskCompletionSource<object>(TaskCreationOptions.RunContinuationsAsynchronously);
            using (new TimeoutTimer(() => tcs.TrySetResult(null), timeout))
            {
                // False means the timeout won; the task keeps running and its faults are not
                // observed.
                return task == await Task.WhenAny(task, tcs.Task);
            }
        }
    }
}
