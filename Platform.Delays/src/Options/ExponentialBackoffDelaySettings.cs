/*
 * Holds backoff settings, with durations stored as strings and converted to TimeSpan on every
 * getter call. The slot duration falls back to 200 ms, while an unset minimum or maximum delay
 * gives no bound.
 */
namespace Platform.Delays.Options
{
	public class ExponentialBackoffDelaySettings
	{
		public String? SlotDuration { get; set; }

		public String? MinimumDelay { get; set; }

		public String? MaximumDelay { get; set; }

		/// <summary>
		/// When these slot bounds are null, the backoff algorithm uses 1 and 8.
		/// </summary>
		public Int32? MinimumSlot { get; set; }
		public Int32? MaximumSlot { get; set; }

		public TimeSpan GetSlotDuration()
		{
			return SlotDuration.ToTimeSpan(TimeSpan.FromMilliseconds(200));
		}

		public TimeSpan? GetMinimumDelay()
		{
			return MinimumDelay.ToTimeSpan();
		}

		public TimeSpan? GetMaximumDelay()
		{
			return MaximumDelay.ToTimeSpan();
		}
	}
}
