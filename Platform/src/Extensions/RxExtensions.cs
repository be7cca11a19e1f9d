/*
 * Awaits tasks in completion order until one result meets the condition. It then cancels the
 * shared token source, waits for the remaining tasks and returns whether a match was found.
 */
namespace Platform.Extensions
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Linq;

    public static class RxExtensions
    {
        public static async Task<Boolean> WhenAnyResult<TResult>(this IEnumerable<Task<TResult>> tasks, Func<TResult, Boolean> condition, CancellationTokenSource cancelation)
        {
            // The set drops duplicate task references; with empty input the loop is skipped and
            // the method returns false.
            var remainingTasks = new HashSet<Task<TResult>>(tasks);
            var success = false;
            try
            {
                while (remainingTasks.Any() && (!success))
                {
                    var task = await Task.WhenAny(remainingTasks);
                    remainingTasks.Remove(task);
                    // The task has completed, so awaiting it does not block; a faulted task
                    // throws its own exception here.
                    if (condition(await task))
                    {
                        success = true;
                    }
                }
                // Cancelling first lets remaining tasks that observe this token end early, so
                // WhenAll need not wait for them to run to completion.
                cancelation.Cancel();
                await Task.WhenAll(remainingTasks.ToArray());
            }
            catch (OperationCanceledException)
            {
                // An OperationCanceledException from an awaited task or from WhenAll ends the
                // method with the success value reached so far. Other exceptions propagate after
                // the finally block cancels.
                DebugExtensions.WriteLine("Task[] WhenAnyResult was Canceled with result {0}", success);
            }
            finally
            {
                cancelation.Cancel();
            }
            return success;
        }
    }
}
