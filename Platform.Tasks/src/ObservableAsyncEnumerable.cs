using System;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Collections.Concurrent;

namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Interface for async stream.
	/// Can read from observable object by foreach async.
	/// </para>
	/// </summary>
	public class ObservableAsyncEnumerable<T> : IDisposable, IAsyncEnumerable<T>
	{
		/// <summary>
		/// Null after Dispose; the Interlocked exchange makes a second Dispose do nothing.
		/// </summary>
		private IDisposable Subscription;
		private readonly ConcurrentQueue<T> Queue;
		private readonly AsyncAutoResetEvent Changed;

		private Exception Exception;
		private bool IsComplete;


		/// <summary>
		/// <para>
		/// Feed readed data to stream
		/// </para>
		/// </summary>
		/// <param name="observable">Observable source of data</param>
		public ObservableAsyncEnumerable(IObservable<T> observable)
		{
			Changed = new AsyncAutoResetEvent(false);
			Queue = new ConcurrentQueue<T>();
			Subscription = observable.Subscribe(OnNext, OnError, OnCompleted);
		}


		/// <summary>
		/// <para>
		/// Feed readed data to stream
		/// </para>
		/// </summary>
		/// <param name="observable">Observable source of data</param>
		/// <param name="cancellationToken">Cancellation Token</param>
		public ObservableAsyncEnumerable(IObservable<T> observable, CancellationToken cancellationToken)
		{
			Changed = new AsyncAutoResetEvent(false);
			Queue = new ConcurrentQueue<T>();
			// This overload keeps no subscription, so Dispose cannot end it; only the token does.
			observable.Subscribe(OnNext, OnError, OnCompleted, cancellationToken);
		}


		/// <summary>
		/// <para>
		/// Observable data readed handler
		/// </para>
		/// </summary>
		/// <param name="item">readed item</param>
		private void OnNext(T item)
		{
			Queue.Enqueue(item);
			// Set after the enqueue, so a reader woken here always finds the item.
			Changed.Set();
		}


		/// <summary>
		/// <para>
		/// Observable data readed error handler
		/// </para>
		/// </summary>
		/// <param name="exception">readed error</param>
		private void OnError(Exception exception)
		{
			Exception = exception;
			Changed.Set();
		}


		/// <summary>
		/// <para>
		/// Observable on completed handler
		/// </para>
		/// </summary>
		private void OnCompleted()
		{
			IsComplete = true;
			Changed.Set();
		}


		/// <summary>
		/// <para>
		/// Dispose of the object. Stop watch for observable object.
		/// </para>
		/// </summary>
		public void Dispose()
		{
			var subscription = Interlocked.Exchange(ref Subscription, null);
			subscription?.Dispose();
			IsComplete = true;
			// Wakes any pending reader so it sees completion rather than waiting forever.
			Changed.Set();
		}


		/// <summary>
		/// <para>
		/// Sets the timeout for read async stream
		/// </para>
		/// </summary>
		public TimeSpan? ReadTimeout { get; set; }


		/// <summary>
		/// <para>
		/// Current readed value
		/// </para>
		/// </summary>
		public T Current { get; private set; }


		/// <summary>
		/// <para>
		/// Wait the next value from async stream
		/// </para>
		/// </summary>
		/// <param name="cancellationToken">Cancellation Token</param>
		/// <returns>Is a value read</returns>
		public async ValueTask<bool> MoveNextAsync(CancellationToken cancellationToken)
		{
			// Queued items are drained before completion or an error is reported, so no value
			// already received is dropped.
			if(Queue.TryDequeue(out T item))
			{
				Current = item;
				return true;
			}

			if(IsComplete)
			{
				// Completion is checked before the error, so an error that arrives after Dispose
				// is never thrown.
				Current = default;
				return false;
			}

			if(Exception != null)
			{
				Current = default;
				throw Exception;
			}

			if(!ReadTimeout.HasValue)
				await Changed.WaitAsync(cancellationToken);
			else if(!await Changed.WaitAsync(ReadTimeout.Value, cancellationToken))
				throw new TimeoutException();

			// Recurses after every wake-up, because a Set may have been consumed while the queue
			// was still empty.
			return await MoveNextAsync(cancellationToken);
		}


		/// <summary>
		/// <para>
		/// Gets an enumerator that can iterate asynchronously through the items of an <see cref="IAsyncEnumerable{T}"/>.
		/// </para>
		/// </summary>
		/// <param name="cancellationToken"></param>
		/// <returns></returns>
		public IAsyncEnumerator<T> GetAsyncEnumerator(CancellationToken cancellationToken = default)
		{
			return new ObservableAsyncEnumerator<T>(this, cancellationToken);
		}
	}
}
