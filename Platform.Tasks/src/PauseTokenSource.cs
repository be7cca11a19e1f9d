using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Represents a source of pause tokens.
	/// </para>
	/// </summary>
	public class PauseTokenSource
	{
		/// <summary>
		/// Null means running; while paused, waiters await this source until it is cleared.
		/// </summary>
		private volatile TaskCompletionSource<bool> _Paused;


		/// <summary>
		/// <para>
		/// Gets/sets current pause state
		/// </para>
		/// </summary>
		public bool IsPaused
		{
			get => _Paused != null;
			set
			{
				// Only the first pause installs a source, so repeated pauses keep the waiters
				// already attached.
				if(value) Interlocked.CompareExchange(ref _Paused, new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously), null);
				else
				{
					TaskCompletionSource<bool> tcs;
					do
					{
						tcs = _Paused;
						if(tcs == null) return;
					}
					while(Interlocked.CompareExchange(ref _Paused, null, tcs) != tcs);

					tcs.SetResult(true);
				}
			}
		}


		/// <summary>
		/// <para>
		/// Gets a <see cref="PauseToken"/> that is associated with this source.
		/// </para>
		/// </summary>
		public PauseToken Token => new PauseToken(this);


		/// <summary>
		/// <para>
		/// Wait asynchronously while pause state true, cancellation token used for interrupt the waiting state
		/// </para>
		/// </summary>
		/// <param name="cancellationToken">Cancellation token to interrupt the pause</param>
		/// <returns>Task to wait pause from other side</returns>
		internal async Task WaitWhilePausedAsync(CancellationToken cancellationToken)
		{
			var paused = _Paused;
			// Returns at once when not paused or already cancelled; it never throws on
			// cancellation.
			if(cancellationToken.IsCancellationRequested || paused == null) return;

			var cancellableSource = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

			using(cancellationToken.Register(() => cancellableSource.TrySetResult(true)))
			{
				// Either resume or cancellation ends the wait; the caller cannot tell which
				// happened.
				await Task.WhenAny(paused.Task, cancellableSource.Task);
			}
		}
	}
}
