using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Represents a command that can be executed asynchronously with a timer and stop it.
	/// </para>
	/// </summary>
	public class AsyncCommandTimer
	{
		private readonly AsyncAutoResetEvent _Event;

		private TimeSpan? _Delay;
		private Func<CancellationToken, Task> _Action;


		/// <summary>
		/// <para>
		/// Constructs an <see cref="AsyncCommandTimer"/> instance
		/// </para>
		/// </summary>
		public AsyncCommandTimer() => _Event = new AsyncAutoResetEvent(false);


		/// <summary>
		/// <para>
		/// Set command task with cancellation token with delay and repeat timer 
		/// </para>
		/// </summary>
		/// <param name="action">Async command task</param>
		/// <param name="delay">delay before action</param>
		public void SetTimer(TimeSpan delay, Func<CancellationToken, Task> action)
		{
			_Delay = delay;
			_Action = action;
			_Event.Set();
		}


		/// <summary>
		/// <para>
		/// Set command task with timer
		/// </para>
		/// </summary>
		/// <param name="action">Command task</param>
		/// <param name="delay">delay before action</param>
		public void SetTimer(TimeSpan delay, Action action)
		{
			_Delay = delay;
			// Wraps the synchronous action so both overloads share one loop.
			_Action = (cancel) => { action(); return Task.CompletedTask; };
			_Event.Set();
		}


		/// <summary>
		/// <para>
		/// Stop the timer
		/// </para>
		/// </summary>
		public void StopTimer()
		{
			_Delay = null;
			_Action = null;
			_Event.Set();
		}


		/// <summary>
		/// <para>
		/// Executes command with timer
		/// </para>
		/// </summary>
		/// <param name="cancellationToken">Cancellation token</param>
		public async Task RunAsync(CancellationToken cancellationToken)
		{
			while(true)
			{
				// Without a delay the loop only waits for the next Set and never runs the action.
				bool setted = true;

				if(_Delay == null)
					await _Event.WaitAsync(cancellationToken);
				else
					setted = await _Event.WaitAsync(_Delay.Value, cancellationToken);

				// A Set before the delay ends restarts the wait with the new settings; the action
				// runs only when the delay passes with no change, and then repeats every delay.
				if(setted || _Action == null) continue;
				await _Action(cancellationToken);
			}
		}
	}
}
