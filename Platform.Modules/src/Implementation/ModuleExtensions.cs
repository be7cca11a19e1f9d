/*
 * Console key helpers that poll Console.KeyAvailable every 100 ms rather than blocking in ReadKey,
 * so they can also watch a timeout, a token or a task. Keys are read with intercept on and are not
 * echoed. ReadKeyAsync returns a key, or null on timeout, while the two task extensions loop
 * beside a running task and pass keys to a handler.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
    public static class ModuleExtensions
    {
        public static async Task<ConsoleKeyInfo?> ReadKeyAsync(TimeSpan? timeout = null, CancellationToken cancellationToken = default(CancellationToken))
        {
            // A null timeout becomes an infinite one, so only a key or the token can end the wait.
            using (var timer = new CancellationTokenSource(timeout ?? Timeout.InfiniteTimeSpan))
            {
                while (true)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    if (Console.KeyAvailable)
                    {
                        return Console.ReadKey(true);
                    }
                    else if (timer.IsCancellationRequested)
                    {
                        break;
                    }

                    // The delay also observes the token, so cancelling during the wait throws
                    // instead of returning null.
                    await Task.Delay(100, cancellationToken);
                }

                return null;
            }
        }

        public static async Task CancelOnKeypress(this Task task, CancellationTokenSource cancellation, Func<ConsoleKeyInfo, bool> handler)
        {
            while (true)
            {
                if (task.IsCompleted)
                {
                    // Throws the task's AggregateException as it is, not its inner exception; a
                    // cancelled task becomes a new OperationCanceledException.
                    if (task.Status == TaskStatus.Faulted)
                        throw task.Exception;
                    else if (task.IsCanceled)
                        throw new OperationCanceledException();
                    else
                        break;
                }
                else if (Console.KeyAvailable)
                {
                    if (handler.Invoke(Console.ReadKey(true)))
                    {
                        // This only signals the source; the loop keeps going until the task itself
                        // completes.
                        cancellation.Cancel();
                    }
                }

                await Task.Delay(100);
            }
        }

        public static async Task ProcessKeypress(this Task task, Func<ConsoleKeyInfo, bool> handler, bool autoExit)
        {
            while (true)
            {
                // Without autoExit, only a handler returning true ends the loop, even after the
                // task has finished.
                if (autoExit)
                {
                    if (task.IsCompleted || task.IsCanceled || task.IsFaulted)
                    {
                        break;
                    }
                }

                if (Console.KeyAvailable)
                {
                    if (handler.Invoke(Console.ReadKey(true)))
                    {
                        break;
                    }
                }

                await Task.Delay(100);
            }
        }
    }
}
