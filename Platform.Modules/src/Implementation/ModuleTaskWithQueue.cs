using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.Modules.Abstract;
using Platform.Logging;
using Platform.Services;
using Platform.Tasks;

namespace Platform.Modules.Implementation
{
    /// <summary>
    /// Module base class with a work queue
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public abstract class ModuleTaskWithQueue<T> : ModuleTaskWithWorker where T: class
    {
        /// <summary>
        /// Only the trace calls that use ?. tolerate a missing logger factory.
        /// </summary>
        private readonly ILogger Logger;

        /// <summary>
        /// The queue
        /// </summary>
        private List<T>          _Queue;

        /// <summary>
        /// The run event
        /// </summary>
        private AsyncAutoResetEvent _RunEvent;

        /// <summary>
        /// Constructor with the logger factory and services
        /// </summary>
        /// <param name="loggerFactory"></param>
        /// <param name="randomService"></param>
        public ModuleTaskWithQueue(ILoggerFactory loggerFactory = null, IRandomService randomService = null) : base(loggerFactory, randomService)
        {
            Logger = loggerFactory?.CreateLogger<ModuleTaskWithQueue<T>>();
            // The event starts signalled, so the first wait in OnWorkAsync returns at once and the
            // loop makes a second pass instead of sleeping.
            _RunEvent = new AsyncAutoResetEvent(true);
            _Queue = new List<T>();
        }

        /// <summary>
        /// Raises the queue changed event
        /// </summary>
        public void RaiseQueueChanged()
        {
            try
            {
                // Set after disposal is swallowed, so callers may signal during shutdown.
                _RunEvent?.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Initializes the queue
        /// </summary>
        /// <param name="source"></param>
        protected void InitializeQueue(IEnumerable<T> source)
        {
            // Source is enumerated twice, once to count and once to copy.
            Logger.Trace(LoggerContext, $"Initialize Queue with {source.Count()} items");

            // This runs without the queue lock. The queue is replaced, not appended to.
            _Queue.Clear();
            _Queue.AddRange(source);
        }

        /// <summary>
        /// Initializes the queue
        /// </summary>
        protected void InitializeQueue()
        {
            Logger.Trace(LoggerContext, $"Initialize Queue");

            _Queue.Clear();
            // A null entry is the reset marker. T is constrained to class, so default(T) is null
            // and OnProcessQueueAsync routes it to OnProcessQueueResetAsync.
            _Queue.Add(default(T));
        }

        /// <summary>
        /// Enqueues items
        /// </summary>
        /// <param name="source"></param>
        protected void EnqueueItems(IEnumerable<T> source)
        {
            Logger.Trace(LoggerContext, $"Enqueue {source.Count()} items");

            // Every access that can race with the worker loop takes this lock.
            lock (_Queue)
            {
                _Queue.AddRange(source);
            }

            //
            // Raise event
            //
            RaiseQueueChanged();
        }

        /// <summary>
        /// Enqueues an item
        /// </summary>
        /// <param name="source"></param>
        protected void EnqueueItem(T source, params T[] sources)
        {
            Logger.Trace(LoggerContext, $"Enqueue {sources.Length + 1} items");

            lock (_Queue)
            {
                _Queue.Add(source);
                _Queue.AddRange(sources);
            }

            //
            // Raise event
            //
            RaiseQueueChanged();
        }

        /// <summary>
        /// Inserts items to be processed.
        /// </summary>
        /// <param name="source"></param>
        protected void RetryItems(IEnumerable<T> source)
        {
            // Retried items are added at the end, behind anything already queued.
            Logger.Trace(LoggerContext, $"Retry {source.Count()} items");

            //
            // Add items
            //
            lock (_Queue)
            {
                // No event is raised here. These items are picked up on the next loop pass, after
                // the current wait ends by signal or timeout.
                _Queue.AddRange(source);
            }
        }

        /// <summary>
        /// Resets the queue
        /// </summary>
        protected void ResetQueue()
        {
            // Pending items are discarded and replaced by a single reset marker. The owner then
            // receives one reset call instead of the dropped items.
            Logger.Trace(LoggerContext, $"Reset queue");

            lock (_Queue)
            {
                _Queue.Clear();
                _Queue.Add(default(T));
            }

            //
            // Raise event
            //
            RaiseQueueChanged();
        }

        /// <summary>
        /// Dequeues items to be processed.
        /// </summary>
        /// <returns></returns>
        private T[] DequeueItems()
        {
            // The caller receives a snapshot of the queue.
            T[] result;

            //
            // Dequeue
            //
            lock (_Queue)
            {
                // Snapshot and clear happen under one lock, so an item enqueued concurrently lands
                // either in this batch or the next. It is never lost or duplicated.
                result = _Queue.ToArray();
                _Queue.Clear();
            }

            Logger.Trace(LoggerContext, $"Dequeue {result.Length} items");

            //
            // Finish
            //
            return result;
        }

        /************************************************************************/

        /// <summary>
        /// Recalcualate the timer
        /// </summary>
        public void RecalculateTimer()
        {
            // This shares the event with RaiseQueueChanged. A recalculation also dequeues pending
            // items before the idle duration is fetched again.
            try
            {
                _RunEvent?.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// Timer
        /// </summary>
        protected TimeSpan? Timer
        {
            //
            // Get
            //
            get;

            //
            // Set
            //
            set;
        }

        /// <summary>
        /// Gets the duration until the timer will be executed
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected virtual Task<TimeSpan?> GetIdleDurationAsync(CancellationToken cancellationToken)
        {
            //
            // By default the configured timer is used
            //
            return Task.FromResult(Timer);
        }

        /// <summary>
        /// The work to be performed when the timer elapses
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected virtual Task OnTimerAsync(CancellationToken cancellationToken)
        {
            //
            // By default nothing is done
            //
            return Task.CompletedTask;
        }

        /// <summary>
        /// Processes the queue and the timer until cancelled
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected override async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            // Each pass drains the queue, computes the idle duration and then waits. A signal
            // restarts the pass without running the timer.
            while (!cancellationToken.IsCancellationRequested)
            {
                // A failure is logged, and the loop then waits for a signal with no timeout. It
                // resumes only on RaiseQueueChanged, RecalculateTimer or a later enqueue.
                try
                {
                    //
                    // Dequeue and process items in the queue
                    //
                    var items = DequeueItems();
                    // An empty snapshot skips processing, so OnProcessQueueAsync never sees an
                    // empty batch.
                    if (items.Length > 0)
                    {
                        await OnProcessQueueAsync(items, cancellationToken);
                    }

                    //
                    // Calculate next timer duration
                    //
                    var timer = await GetIdleDurationAsync(cancellationToken);
                    // Null means no timer, so the wait is infinite and only a signal ends it. A
                    // negative duration is clamped to zero, so the timer fires immediately.
                    if (timer == null) timer = Timeout.InfiniteTimeSpan;
                    else if (timer.Value.TotalMilliseconds < 0) timer = TimeSpan.Zero;

                    //
                    // Wait for idle timeout
                    //
                    // Timer is cleared only when the timer fires, which makes it one-shot. The default
                    // GetIdleDurationAsync returns null next pass unless Timer is set again. A
                    // zero duration skips the wait. Otherwise WaitAsync returns false only on
                    // timeout, and that alone triggers OnTimerAsync. A signal (true) loops back to
                    // dequeue.
                    if (timer == TimeSpan.Zero || !await _RunEvent.WaitAsync(timer.Value, cancellationToken))
                    {
                        //
                        // On timer has been reached
                        //
                        Timer = null;
                        await OnTimerAsync(cancellationToken);
                    }
                }
                //
                // Catch ALL exceptions 
                //
                catch (Exception exception)
                {
                    //
                    // Throw on cancel
                    //
                    cancellationToken.ThrowIfCancellationRequested();

                    //
                    // Loggit
                    //
                    Logger?.Error(LoggerContext, exception, "Error processing queue item");

                    //
                    // Await to not-spot on error
                    //
                    await _RunEvent.WaitAsync(cancellationToken);
                }
            }
        }

        /// <summary>
        /// Process the work queue
        /// </summary>
        /// <returns></returns>
        protected virtual async Task OnProcessQueueAsync(IEnumerable<T> items, CancellationToken cancellationToken)
        {
            // Items are handled in enqueue order. A reset marker keeps its position, so items
            // queued before ResetQueue in the same batch are processed before the reset.
            // When an item or a reset fails, the items after it are queued again and only the
            // failing one is dropped.
            var remaining = new Queue<T>(items);
            try
            {
                while (remaining.Count > 0)
                {
                    var item = remaining.Dequeue();
                    //
                    // If the item is null it means a Queue Reset was requested.
                    //
                    if (item == null)
                    {
                        Logger.Trace(LoggerContext, $"Process Queue Reset");

                        await OnProcessQueueResetAsync(cancellationToken);

                        // The marker is never passed to OnProcessQueueItemAsync.
                        continue;
                    }

                    //
                    // Process the item
                    //
                    Logger.Trace(LoggerContext, $"Process Queue Item");

                    await OnProcessQueueItemAsync(item, cancellationToken);
                }
            }
            catch
            {
                RetryItems(remaining);
                throw;
            }
        }

        /// <summary>
        /// Resets the queue
        /// </summary>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected virtual Task OnProcessQueueResetAsync(CancellationToken cancellationToken)
        {
            //
            // Do NOT do anything
            //
            return Task.CompletedTask;
        }

        /// <summary>
        /// Process the work item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="cancellationToken"></param>
        /// <returns></returns>
        protected virtual Task OnProcessQueueItemAsync(T item, CancellationToken cancellationToken)
        {
            //
            // Do NOT do anything
            //
            return Task.CompletedTask;
        }
    }
}
