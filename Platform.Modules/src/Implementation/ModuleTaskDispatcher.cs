/*
 * Runs delegates one at a time, in the order they were queued, on the worker loop inherited from
 * ModuleTaskWithWorker. Callers enqueue work through RunAsync, which awaits the result, or through
 * Dispatch, which does not; each item is wrapped in a DispatcherTask whose completion source
 * carries the outcome back. The queue is guarded by a lock on the list and accepts work only while
 * the worker loop is active, and an auto-reset event wakes the loop when items arrive. When the
 * loop stops, anything still queued is cancelled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Modules.Abstract;
using Platform.Services;
using Platform.Tasks;

namespace Platform.Modules.Implementation
{

    // ---------------------------------------------------------------------

    public class ModuleTaskDispatcher : ModuleTaskWithWorker, IModuleTaskDispatcher
    {

        // *** Attributes ***

        private readonly ILogger                 Logger;
        /// <summary>
        /// Pending items in FIFO order; the list is also the lock object that guards _IsActive.
        /// </summary>
        private          List<IDispatcherTask>   _Queue;
        /// <summary>
        /// Created signalled, so the worker's first wait returns at once and the queue is checked
        /// again right after startup.
        /// </summary>
        private          AsyncAutoResetEvent     _RunEvent;

        private          bool                    _IsActive;

        // *** Construction ***

        public ModuleTaskDispatcher(ILoggerFactory loggerFactory = null, IRandomService randomService = null) : base(loggerFactory, randomService)
        {
            Logger          = loggerFactory?.CreateLogger<ModuleTaskDispatcher>();
            _RunEvent       = new AsyncAutoResetEvent(true);
            _Queue          = new List<IDispatcherTask>();
        }

        // *** Helpers ***

        private void RaiseQueueChanged()
        {
            try
            {
                _RunEvent?.Set();
            }
            catch (ObjectDisposedException) { }
        }

        /// <summary>
        /// Items offered while the loop is inactive are never queued but are cancelled at once, so
        /// awaiting them throws TaskCanceledException instead of hanging.
        /// </summary>
        private DispatcherTask<TResult> Enqueue<TResult>(Func<Task<TResult>> task)
        {
            var dispatcherTask        = new DispatcherTask<TResult>(task);
            var isActive              = false;

            lock (_Queue)
            {
                isActive              = _IsActive;
                if (isActive) _Queue.Add(dispatcherTask);
            }

            // Signalled only after the item is in the list, so the loop either dequeues it in its
            // current drain or finds it after waking from the next wait.
            if (isActive) RaiseQueueChanged();
            else dispatcherTask.Cancel();

            return dispatcherTask;
        }

        private IDispatcherTask Dequeue()
        {
            lock (_Queue)
            {
                if (_Queue.Count == 0) return null;
                var task          = _Queue[0];
                _Queue.RemoveAt(0);
                return task;
            }
        }

        private void OnDispatcherStarted()
        {
            lock (_Queue)
            {
                _IsActive         = true;
            }
        }

        private void OnDispatcherStopped()
        {
            IDispatcherTask[] tasks;

            lock (_Queue)
            {
                _IsActive         = false;
                tasks             = _Queue.ToArray();
                _Queue.Clear();
            }

            // Cancelled after the lock is released; items already dequeued are not affected and
            // finish normally.
            foreach (var task in tasks) task.Cancel();
        }

        // *** IModuleTaskDispatcher Methods ***

        public async Task RunAsync(Func<Task> func)
        {
            // Non-generic work is wrapped to return Unit.Default so that every item goes through
            // the same DispatcherTask<TResult>; faults and cancellation are rethrown here from
            // Wait.
            await Enqueue(
                async () =>
                {
                    await func();
                    return Unit.Default;
                }
            ).Wait();
        }

        public async Task<TResult> RunAsync<TResult>(Func<Task<TResult>> func) => await Enqueue(func).Wait();

        public async Task RunAsync(Func<CancellationToken, Task> func, CancellationToken cancellationToken)
        {
            await Enqueue(
                async () =>
                {
                    // The token is only passed into func; a queued item is not removed or
                    // cancelled when the token fires.
                    await func(cancellationToken);
                    return Unit.Default;
                }
            ).Wait();
        }

        public async Task<TResult> RunAsync<TResult>(Func<CancellationToken, Task<TResult>> func, CancellationToken cancellationToken)
        {
            return await Enqueue(
                async () =>
                {
                    return await func(cancellationToken);
                }
            ).Wait();
        }

        /// <summary>
        /// Task.Run puts the action on the thread pool, but the loop still awaits it before taking
        /// the next item.
        /// </summary>
        public Task RunAsync(Action action) => RunAsync(() => Task.Run(action));

        public Task<TResult> RunAsync<TResult>(Func<TResult> func) => RunAsync(() => Task.Run(func));

        /// <summary>
        /// Fire and forget: the returned item is dropped, so faults are stored in its completion
        /// source and never reach the caller.
        /// </summary>
        public void Dispatch(Func<Task> func) => Enqueue(
            async () =>
            {
                await func();
                return Unit.Default;
            }
        );

        public void Dispatch(Func<CancellationToken, Task> func, CancellationToken cancellationToken) => Enqueue(
            async () =>
            {
                await func(cancellationToken);
                return Unit.Default;
            }
        );

        public void Dispatch(Action action) => Enqueue(
            async () =>
            {
                await Task.Run(action);
                return Unit.Default;
            }
        );

        // *** ModuleTaskWithWorker Methods ***

        protected override async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            OnDispatcherStarted();
            while (!cancellationToken.IsCancellationRequested)
            {
                // Drains the whole queue, awaiting each item in turn; Execute catches the item's
                // exceptions, so one failing delegate does not stop the loop.
                while (!cancellationToken.IsCancellationRequested)
                {
                    var task          = Dequeue();
                    if (task == null) break;
                    await task.Execute();
                }

                try
                {
                    // The auto-reset event merges several Set calls into one wake-up, which is
                    // enough because each wake-up drains the whole queue.
                    await _RunEvent.WaitAsync(cancellationToken);
                }
                catch (OperationCanceledException) { break; }
                catch (Exception exception)
                {
                    Logger?.Error(LoggerContext, exception, "Error waiting for next dispatched task");
                }
            }

            // Reached on every exit from the loop, including cancellation, so no caller is left
            // waiting on an item that will never run.
            OnDispatcherStopped();
        }

        // ---------------------------------------------------------------------

        protected class DispatcherTask<TResult> : IDispatcherTask
        {
            private readonly TaskCompletionSource<TResult>  Tcs;
            private readonly Func<Task<TResult>>            Callback;

            public DispatcherTask(Func<Task<TResult>> callback)
            {
                Tcs = new TaskCompletionSource<TResult>(TaskCreationOptions.RunContinuationsAsynchronously);
                Callback = callback;
            }

            public async Task Execute()
            {
                try
                {
                    // An OperationCanceledException from the callback marks the result cancelled
                    // rather than faulted; the Try methods leave an already completed source
                    // unchanged.
                    Tcs.TrySetResult(await Callback());
                }
                catch (OperationCanceledException)
                {
                    Tcs.TrySetCanceled();
                }
                catch (Exception exception)
                {
                    Tcs.TrySetException(exception);
                }   
            }

            public void Cancel() => Tcs.TrySetCanceled();

            /// <summary>
            /// Completes with the callback's result, or throws the callback's exception or
            /// TaskCanceledException.
            /// </summary>
            public async Task<TResult> Wait() => await Tcs.Task;
        }

        protected interface IDispatcherTask
        {
            void Cancel();
            Task Execute();
        }
    }

}
