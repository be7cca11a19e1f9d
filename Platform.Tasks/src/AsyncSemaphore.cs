using System;
using System.Threading;
using System.Collections.Generic;
using System.Threading.Tasks;


namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Represents a lock which can be taken asynchronously.
	/// </para>
	/// </summary>
	public class AsyncSemaphore
	{
		//	The number of waits which may proceed without obtaining the lock.
		private volatile int _CurrentCount;
		/// <summary>
		/// Waiters are served first in, first out; every access to the list or the count happens
		/// under a lock on this list.
		/// </summary>
		private List<TaskCompletionSource<bool>> _Queue = new List<TaskCompletionSource<bool>>();

		/// <summary>
		/// <para>
		/// Constructs the asynchronous lock.
		/// </para>
		/// </summary>
		/// <param name="initialCount">
		/// The number of waits to initially allow without obtaining the lock.
		/// Most implementations will probably use an initial count of 1,
		/// allowing the lock to be taken immediately if it isn't already.
		/// </param>
		public AsyncSemaphore (int initialCount)
		{
			if(initialCount < 0)
				throw new ArgumentOutOfRangeException("initialCount");
			_CurrentCount = initialCount;
		}


		/// <summary>
		/// <para>
		/// Gets the lock if it is buss.
		/// </para>
		/// </summary>
		public bool IsBussy => _CurrentCount == 0;


		/// <summary>
		/// <para>
		/// Gets the number of waits pending in the queue.
		/// </para>
		/// </summary>
		public int Pending
		{
			get
			{
				lock(_Queue) return _Queue.Count;
			}
		}


		/// <summary>
		/// <para>
		/// Waits without blocking the calling thread.
		/// </para>
		/// </summary>
		/// <returns>
		/// Disposable lock object
		/// </returns>
		public async Task<IDisposable> LockAsync()
		{
			// A null wait means a count was taken at once and no queue entry exists.
			var wait = StartWait();
			if(wait != null) await wait.Task;
			return new AsyncWaitReleaser(this);
		}


		/// <summary>
		/// <para>
		/// Waits without blocking the calling thread.
		/// Support the cancellation token.
		/// </para>
		/// </summary>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>
		/// Disposable lock object
		/// </returns>
		public async Task<IDisposable> LockAsync(CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var tcs = StartWait();
			if(tcs == null) return new AsyncWaitReleaser(this);

			// Cancellation only completes the wait; the catch below still has to remove the entry
			// from the queue.
			using(var registration = cancellationToken.Register(() => tcs.TrySetCanceled()))
			{
				try
				{
					await tcs.Task;
				}
				catch(OperationCanceledException)
				{
					// Removal after cancellation is harmless if Release already dequeued this
					// entry, because its TrySetResult then fails and Release moves on to the next
					// waiter.
					CancelWait(tcs);
					throw;
				}
			}

			return new AsyncWaitReleaser(this);
		}


		/// <summary>
		/// <para>
		/// Waits without blocking the calling thread.
		/// Support the cancellation token and limited to specified timeout.
		/// </para>
		/// </summary>
		/// <param name="timeout">Timeout to wait for async locker</param>
		/// <param name="cancellationToken">The cancellation token.</param>
		/// <returns>
		/// Disposable lock object
		/// </returns>
		public async Task<IDisposable> LockAsync(TimeSpan timeout, CancellationToken cancellationToken)
		{
			cancellationToken.ThrowIfCancellationRequested();

			var tcs = StartWait();
			if(tcs == null) return new AsyncWaitReleaser(this);

			// The timer completes the wait with false, which the await below turns into a
			// TimeoutException, so false always means timeout and true means granted.
			using(new TimeoutTimer(() => tcs.TrySetResult(false), timeout))
			{
				using(var registration = cancellationToken.Register(() => tcs.TrySetCanceled()))
				{
					try
					{
						if(await tcs.Task) return new AsyncWaitReleaser(this);

						// Dropping the entry keeps a later Release from handing the lock to a
						// waiter that has already given up.
						CancelWait(tcs);
						throw new TimeoutException();
					}
					catch(OperationCanceledException)
					{
						CancelWait(tcs);
						throw;
					}
				}
			}
		}


		/// <summary>
		/// <para>
		/// Releases the lock without blocking the calling thread.
		/// </para>
		/// </summary>
		private void Release()
		{
			// Runs outside the lock so continuations never execute while the queue is held; with
			// no waiters the count goes back up instead.
			TaskCompletionSource<bool> toRelease;
			do
			{
				lock(_Queue)
				{
					if(_Queue.Count == 0)
					{
						_CurrentCount++;
						return;
					}

					toRelease = _Queue[0];
					_Queue.RemoveAt(0);
				}

				// Signal the first task in the queue to continue.
				// Note that this should not run under the lock.
			}
			while(!toRelease.TrySetResult(true));
		}


		/// <summary>
		/// <para>
		/// Attempt tp wait asynchronously
		/// </para>
		/// </summary>
		/// <returns>TaskCompletionSource or null if not need wait</returns>
		private TaskCompletionSource<bool> StartWait()
		{
			lock(_Queue)
			{
				if(_CurrentCount > 0)
				{
					--_CurrentCount;
					return null;
				}
				else
				{
					// Asynchronous continuations stop a releaser from running the woken waiter's
					// code inline on its own stack.
					var tcs = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
					_Queue.Add(tcs);
					return tcs;
				}
			}
		}


		/// <summary>
		/// <para>
		/// Stop wait task
		/// </para>
		/// </summary>
		/// <param name="tcs"></param>
		/// <returns></returns>
		private TaskCompletionSource<bool> CancelWait(TaskCompletionSource<bool> tcs)
		{
			lock(_Queue)
			{
				_Queue.Remove(tcs);
				return tcs;
			}
		}


		/// <summary>
		/// <para>
		/// Represents a releaser for a semaphore that, when disposed, releases the semaphore.
		/// </para>
		/// </summary>
		private class AsyncWaitReleaser : IDisposable
		{
			private AsyncSemaphore _Waiter;

			/// <summary>
			/// <para>
			/// Constructs an instance that will release the specified semaphore on disposal.
			/// </para>
			/// </summary>
			/// <param name="waiter">
			/// The semaphore that will be released. May not be <c>null</c>.
			/// </param>
			internal AsyncWaitReleaser(AsyncSemaphore waiter)
			{
				_Waiter = waiter;
			}


			/// <summary>
			/// <para>
			/// Releases the semaphore this instance represents.
			/// </para>
			/// </summary>
			public void Dispose() { _Waiter.Release(); }
		}

	}
}
