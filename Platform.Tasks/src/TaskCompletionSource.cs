/*
 * Gives a non-generic completion source by passing every call to a wrapped
 * TaskCompletionSource<object> whose result is only ever set to null. Callers hand out Task and
 * later finish it through one Set or TrySet method; the first completion wins.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// The non-generic version of TaskCompletionSource
    /// </summary>
    public class TaskCompletionSource
    {
        /// <summary>
        /// Backing source; its Task&lt;object&gt; is exposed as a plain Task, so awaiters never see
        /// the object result.
        /// </summary>
        private TaskCompletionSource<object> tcs;

        public TaskCompletionSource()
        {
            tcs = new TaskCompletionSource<object>();
        }

        public TaskCompletionSource(TaskCreationOptions creationOptions)
        {
            tcs = new TaskCompletionSource<object>(creationOptions);
        }

        public TaskCompletionSource(object state)
        {
            tcs = new TaskCompletionSource<object>(state);
        }

        public TaskCompletionSource(object state, TaskCreationOptions creationOptions)
        {
            tcs = new TaskCompletionSource<object>(state, creationOptions);
        }

        public System.Threading.Tasks.Task Task
        {
            get { return tcs.Task; }
        }

        public void SetCanceled()
        {
            tcs.SetCanceled();
        }

        public void SetException(Exception exception)
        {
            tcs.SetException(exception);
        }

        public void SetException(IEnumerable<Exception> exceptions)
        {
            tcs.SetException(exceptions);
        }

        public void SetComplete()
        {
            // No value is carried, so null fills the object result; like the other Set methods,
            // this throws if the task has already finished.
            tcs.SetResult(null);
        }

        public bool TrySetCanceled()
        {
            return tcs.TrySetCanceled();
        }

        public bool TrySetException(Exception exception)
        {
            return tcs.TrySetException(exception);
        }

        public bool TrySetException(IEnumerable<Exception> exceptions)
        {
            return tcs.TrySetException(exceptions);
        }

        public bool TrySetComplete()
        {
            // Returns false instead of throwing when the task is already completed, faulted or
            // canceled.
            return tcs.TrySetResult(null);
        }
    }
}
