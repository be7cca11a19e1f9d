using System;
using System.Threading;


namespace Platform.Tasks
{
	/// <summary>
	/// <para>
	/// Timeout timer with support the timeouts larger than 2^31-1 milliseconds (24.8 days).
	/// </para>
	/// </summary>
	public class TimeoutTimer : IDisposable
	{
		private Timer Timer;

		/// <summary>
		/// <para>
		/// Constructs an timeout timer
		/// </para>
		/// </summary>
		public TimeoutTimer(Action action, TimeSpan timer)
		{
			// Splits the span into whole days plus a remainder: 30.5 days fires first after half a
			// day, then 30 daily ticks, so every interval stays under the int millisecond limit.
			const int Day = 24*60*60*1000;
			int Days = (int) (timer.TotalMilliseconds / Day);
			int dueTime = (int) (timer.TotalMilliseconds - (Days * Day));
			// The extra count covers the first, remainder-length tick; the action runs on the tick
			// that brings the count to zero, and later ticks only drive it negative.
			Days ++;

			Timer = new Timer((t) =>
			{
				if(--Days == 0)
					action();
			}, null, dueTime, Day);
		}

		/// <summary>
		/// <para>
		/// Stop the timer
		/// </para>
		/// </summary>
		public void Dispose()
		{
			Timer.Dispose();
		}
	}
}
