using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;

namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Limit the parallelism of multiple tasks when queuing the threadpool.
	/// </para>
	/// </summary>
	public class LimitedConcurrencyTaskScheduler : TaskScheduler
	{
		// Indicates whether the current thread is processing work items.
		[ThreadStatic]
		private static bool _CurrentThreadIsProcessingItems;

		// The maximum concurrency level allowed by this scheduler.
		private readonly int _MaxDegreeOfParallelism;

		// The number of delegates currently queued or running to process work items.
		private int _DelegatesQueuedOrRunning = 0;

		// The list of tasks to be executed
		private readonly LinkedList<Task> _Tasks = new LinkedList<Task>();


		/// <summary>
		/// <para>
		/// Initializes an instance of the LimitedConcurrencyLevelTaskScheduler class with the
		/// specified degree of parallelism.
		/// </para>
		/// </summary>
		/// <param name="maxDegreeOfParallelism">The maximum degree of parallelism provided by this scheduler.</param>
		public LimitedConcurrencyTaskScheduler(int maxDegreeOfParallelism = 1)
		{
			if(maxDegreeOfParallelism < 1) throw new ArgumentOutOfRangeException("maxDegreeOfParallelism");
			_MaxDegreeOfParallelism = maxDegreeOfParallelism;
		}


		/// <summary>
		/// <para>
		/// Maximum level of multitasking
		/// </para>
		/// </summary>
		public sealed override int MaximumConcurrencyLevel => _MaxDegreeOfParallelism;


		/// <summary>
		/// <para>
		/// Queues a task to the scheduler.
		/// </para>
		/// </summary>
		/// <param name="task"></param>
		protected sealed override void QueueTask(Task task)
		{
			// Add the task to the list of tasks to be processed.  If there aren't enough
			// delegates currently queued or running to process tasks, schedule another.
			lock(_Tasks)
			{
				_Tasks.AddLast(task);
				// At most the maximum number of pool work items drain the queue at once; extra
				// tasks just wait in the list.
				if(_DelegatesQueuedOrRunning < _MaxDegreeOfParallelism)
				{
					++_DelegatesQueuedOrRunning;
					NotifyThreadPoolOfPendingWork();
				}
			}
		}


		/// <summary>
		/// <para>
		/// Attempts to execute the specified task on the current thread.
		/// </para>
		/// </summary>
		protected sealed override bool TryExecuteTaskInline(System.Threading.Tasks.Task task, bool taskWasPreviouslyQueued)
		{
			// If this thread isn't already processing a task, we don't support inlining
			if(!_CurrentThreadIsProcessingItems) return false;

			// If the task was previously queued, remove it from the queue
			if(!taskWasPreviouslyQueued)
				return TryExecuteTask(task);
			else
				return TryDequeue(task) && TryExecuteTask(task);
		}


		/// <summary>
		/// <para>
		/// Attempts to remove a previously scheduled task from the scheduler.
		/// </para>
		/// </summary>
		/// <param name="task"></param>
		/// <returns></returns>
		protected sealed override bool TryDequeue(Task task)
		{
			lock(_Tasks) return _Tasks.Remove(task);
		}


		/// <summary>
		/// <para>
		/// Gets for debugging the tasks currently scheduled to this scheduler.
		/// </para>
		/// </summary>
		/// <returns></returns>
		protected sealed override IEnumerable<Task> GetScheduledTasks()
		{
			bool lockTaken = false;

			try
			{
				// Debuggers call this from a frozen process, so it must not block;
				// NotSupportedException tells them the list is not available now.
				Monitor.TryEnter(_Tasks, ref lockTaken);
				if(lockTaken) return _Tasks;
				throw new NotSupportedException();
			}
			finally
			{
				if(lockTaken) Monitor.Exit(_Tasks);
			}
		}


		/// <summary>
		/// <para>
		/// Inform the ThreadPool that there's work to be executed for this scheduler.
		/// </para>
		/// </summary>
		private void NotifyThreadPoolOfPendingWork()
		{
			// Each work item keeps draining until the list is empty, then gives its slot back
			// under the same lock that QueueTask uses to count slots.
			ThreadPool.UnsafeQueueUserWorkItem((_) =>
			{
				_CurrentThreadIsProcessingItems = true;

				try
				{
					// Process all available items in the queue.
					while(true)
					{

						Task item;
						lock(_Tasks)
						{
							// When there are no more items to be processed, note that we're done processing, and get out.
							if(_Tasks.Count == 0)
							{
								// Decrementing here, while the lock is held, prevents a newly
								// queued task from being left with no worker.
								--_DelegatesQueuedOrRunning;
								break;
							}

							// Get the next item from the queue
							item = _Tasks.First.Value;
							_Tasks.RemoveFirst();
						}

						// Execute the task we pulled out of the queue
						TryExecuteTask(item);
					}
				}
				// We're done processing items on the current thread
				finally { _CurrentThreadIsProcessingItems = false; }
			}, null);
		}
	}
}
