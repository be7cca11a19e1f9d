using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;

namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Interface for async stream enumerator
	/// </para>
	/// </summary>
	public class ObservableAsyncEnumerator<T> : IAsyncEnumerator<T>
	{
		/// <summary>
		/// Current and the queue belong to the stream, so enumerators over the same stream share
		/// and split its items.
		/// </summary>
		private readonly ObservableAsyncEnumerable<T> Stream;
		private readonly CancellationToken CancellationToken;


		/// <summary>
		/// <para>
		/// Constructor to create new stream enumerator
		/// </para>
		/// </summary>
		/// <param name="stream">Async stream to enumerate</param>
		/// <param name="cancellationToken">Cancellation Token</param>
		public ObservableAsyncEnumerator(ObservableAsyncEnumerable<T> stream, CancellationToken cancellationToken)
		{
			Stream = stream;
			CancellationToken = cancellationToken;
		}


		/// <summary>
		/// <para>
		/// Dispose async enumerator
		/// </para>
		/// </summary>
		public ValueTask DisposeAsync() => default;


		/// <summary>
		/// <para>
		/// Gets the element in the collection at the current position of the enumerator.
		/// </para>
		/// </summary>
		public T Current => Stream.Current;


		/// <summary>
		/// <para>
		/// Advances the enumerator to the next element of the collection.
		/// </para>
		/// </summary>
		/// <returns></returns>
		public async ValueTask<bool> MoveNextAsync() => await Stream.MoveNextAsync(CancellationToken);
	}
}
