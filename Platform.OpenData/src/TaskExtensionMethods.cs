/*
 * Adapts a task to the Begin/End pattern. The returned task completes with the same result, fault
 * or cancellation as the source, carries state as its AsyncState, and is passed to the callback
 * once complete.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform
{
    // Task-Based Asynchronous Pattern to Asynchronous Programming Model (APM).
    internal static class TaskExtensionMethods
    {
        internal static Task<TResult> ToApm<TResult>(this Task<TResult> task, AsyncCallback callback, object state)
        {
            var tcs = new TaskCompletionSource<TResult>(state);
            // The callback runs only after the outcome is set, so an End method called from it can
            // read the result.
            task.ContinueWith(e =>
            {
                if (task.IsFaulted)
                {
                    tcs.TrySetException(task.Exception.InnerExceptions);
                }
                else if (task.IsCanceled)
                {
                    tcs.TrySetCanceled();
                }
                else
                {
                    tcs.TrySetResult(task.Result);
                }

                if (callback != null)
                {
                    callback(tcs.Task);
                }
            }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);

            return tcs.Task;
        }
    }
}
