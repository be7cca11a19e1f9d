using System.Threading.Tasks;

namespace Platform.Tasks
{
    /// <summary>
    /// SetComplete/TrySetComplete for the non-generic System.Threading.Tasks.TaskCompletionSource,
    /// which names them SetResult/TrySetResult.
    /// </summary>
    public static class TaskCompletionSourceExtensions
    {
        /// <summary>
        /// Completes the task; like the Set methods on the source, throws
        /// InvalidOperationException if the task already reached a final state.
        /// </summary>
        public static void SetComplete(this System.Threading.Tasks.TaskCompletionSource tcs)
        {
            tcs.SetResult();
        }

        /// <summary>
        /// Returns false instead of throwing when the task is already completed, faulted or
        /// cancelled, so racing callers can each try once.
        /// </summary>
        public static bool TrySetComplete(this System.Threading.Tasks.TaskCompletionSource tcs)
        {
            return tcs.TrySetResult();
        }
    }
}
