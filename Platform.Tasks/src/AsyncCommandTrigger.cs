using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Represents a command that can be executed by trigger.
	/// </para>
	/// </summary>
	public class AsyncCommandTrigger
	{
		private readonly AsyncAutoResetEvent _Event;

		/// <summary>
		/// <para>
		/// Constructs an <see cref="AsyncCommandTrigger"/> instance
		/// </para>
		/// </summary>
		public AsyncCommandTrigger() => _Event = new AsyncAutoResetEvent(false);


		/// <summary>
		/// <para>
		/// Constructs an <see cref="AsyncCommandTrigger"/> instance
		/// </para>
		/// </summary>
		/// <param name="callback">trigger callback task</param>
		public AsyncCommandTrigger(Func<CancellationToken, Task> callback)
		{
			_Event = new AsyncAutoResetEvent(false);
			Callback = callback;
		}


		/// <summary>
		/// <para>
		/// Callback task
		/// </para>
		/// </summary>
		public Func<CancellationToken, Task> Callback { get; set; }


		/// <summary>
		/// <para>
		/// Trigger the command task
		/// </para>
		/// </summary>
		public void Trigger() => _Event.Set();



		/// <summary>
		/// <para>
		/// Executes command on each trigger
		/// </para>
		/// </summary>
		/// <param name="cancellationToken">Cancellation token</param>
		public async Task RunAsync(CancellationToken cancellationToken)
		{
			while(true)
			{
				// An auto-reset event merges triggers that arrive while the callback is running
				// into a single further run.
				await _Event.WaitAsync(cancellationToken);
				// Callback must be set before the first trigger, or invoking it fails.
				await Callback(cancellationToken);
			}
		}
	}
}
