/*
 * Declares ways to hand delegates to a dispatcher for async or sync delegates, with or without a
 * token. The RunAsync overloads return a Task, or a Task<TResult> for delegates that produce a
 * value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Abstract
{
    public interface IModuleTaskDispatcher
    {
        Task RunAsync(Func<Task> func);
        Task<TResult> RunAsync<TResult>(Func<Task<TResult>> func);
        Task RunAsync(Func<CancellationToken, Task> func, CancellationToken cancellationToken);
        Task<TResult> RunAsync<TResult>(Func<CancellationToken, Task<TResult>> func, CancellationToken cancellationToken);

        Task RunAsync(Action action);
        Task<TResult> RunAsync<TResult>(Func<TResult> func);
        /// <summary>
        /// The Dispatch overloads return void, so the caller gets no task to await.
        /// </summary>
        void Dispatch(Func<Task> func);
        void Dispatch(Func<CancellationToken, Task> func, CancellationToken cancellationToken);
        void Dispatch(Action action);
    }
}
