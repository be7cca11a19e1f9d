using System;
using System.Threading;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.Generic;

namespace Platform.Tasks
{
	/// <summary>
	/// Extension methods for observable objects and supports async.
	/// </summary>
	public static class ObservableExtensions
	{
		/// <summary>
		/// <para>
		/// Convert observable object to async stream of data
		/// </para>
		/// </summary>
		/// <param name="observable"></param>
		public static ObservableAsyncEnumerable<T> ToAsyncEnumerableStream<T>(this IObservable<T> observable)
		{
			return new ObservableAsyncEnumerable<T>(observable);
		}


		/// <summary>
		/// <para>
		/// Convert observable object to async stream of data
		/// </para>
		/// </summary>
		/// <param name="observable">Observable source of data</param>
		/// <param name="cancellationToken">Cancellation token</param>
		public static IAsyncEnumerable<T> ToAsyncEnumerableStream<T>(this IObservable<T> observable, CancellationToken cancellationToken)
		{
			// The token is combined with the caller's enumeration token.
			return WithToken(new ObservableAsyncEnumerable<T>(observable), cancellationToken);
		}

		private static async IAsyncEnumerable<T> WithToken<T>(IAsyncEnumerable<T> stream, CancellationToken cancellationToken, [EnumeratorCancellation] CancellationToken enumerationToken = default)
		{
			using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, enumerationToken);
			await foreach(var item in stream.WithCancellation(linked.Token))
			{
				yield return item;
			}
		}


		/// <summary>
		/// <para>
		/// Check value from stream by selection
		/// </para>
		/// </summary>
		/// <param name="stream">Async stream of data</param>
		/// <param name="selection">Selector function to check state</param>
		/// <param name="cancellationToken">Cancellation token</param>
		public static async Task WaitForAsync<T>(this IAsyncEnumerable<T> stream, Func<bool> selection, CancellationToken cancellationToken)
		{
			// selection takes no item; it checks outside state, and each item only prompts another
			// check.
			if(selection()) return;

			await using var enumerator = stream.WithCancellation(cancellationToken).GetAsyncEnumerator();

			while(await enumerator.MoveNextAsync())
			{
				if(selection()) break;
			}
		}


		/// <summary>
		/// <para>
		/// Wait for value for parse it by selection function
		/// </para>
		/// </summary>
		/// <param name="observable">Observable object</param>
		/// <param name="selection">Selection function to check value</param>
		public static async Task WaitForAsync<T>(this IObservable<T> observable, Func<bool> selection, CancellationToken cancellationToken)
		{
			using var stream = observable.ToAsyncEnumerableStream();
			await WaitForAsync(stream, selection, cancellationToken);
		}


		/// <summary>
		/// <para>
		/// Wait for value for parse it by selection function
		/// </para>
		/// </summary>
		/// <param name="observable">Observable object</param>
		/// <param name="selection">Selection function to check value</param>
		public static async Task WaitForAsync<T>(this IObservable<T> observable, Func<bool> selection, TimeSpan timeout, CancellationToken cancellationToken)
		{
			using var stream = observable.ToAsyncEnumerableStream();
			// Separate sources let a timeout be told apart from cancellation by the caller.
			using var timer = new CancellationTokenSource(timeout);
			using var cancel = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, timer.Token);

			// Checked after subscribing, so a change that comes between the check and the
			// subscription still wakes the wait.
			if(selection()) return;

			try
			{
				await WaitForAsync(stream, selection, cancel.Token);
			}
			catch(OperationCanceledException)
			{
				if(timer.IsCancellationRequested) throw new TimeoutException();
				else throw;
			}
		}
	}
}
