using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Represents a pause token that means to the <see cref="PauseTokenSource"/> to wait on pause asynchronously or to set pause state.
	/// </para>
	/// </summary>
	public struct PauseToken
	{
		/// <summary>
		/// A default token has no source, and any call on it fails.
		/// </summary>
		private readonly PauseTokenSource _Source;


		/// <summary>
		/// <para>
		/// Construct a <see cref="PauseToken"/>
		/// </para>
		/// </summary>
		/// <param name="source">Source request to pause/unpause</param>
		internal PauseToken(PauseTokenSource source) => _Source = source;


		/// <summary>
		/// <para>
		/// Gets current pause state
		/// </para>
		/// </summary>
		public bool IsPaused => _Source.IsPaused;


		/// <summary>
		/// <para>
		/// Wait asynchronously while pause state true, cancellation token used for interrupt the waiting state
		/// </para>
		/// </summary>
		/// <param name="cancellationToken">Cancellation token to interrupt the pause</param>
		/// <returns>Task to wait pause from other side</returns>
		public Task WaitWhilePausedAsync(CancellationToken cancellationToken = default) => _Source.WaitWhilePausedAsync(cancellationToken);
	}
}
