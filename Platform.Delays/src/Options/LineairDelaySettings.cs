/*
 * Holds linear delay settings as strings. The start delay falls back to 200 ms and is also the
 * step added on each call, while unset bounds leave no limit.
 */
namespace Platform.Delays.Options
{
	public class LineairDelaySettings
	{
		public String? StartDelay { get; set; }

		public String? MinimumDelay { get; set; }

		public String? MaximumDelay { get; set; }

		public TimeSpan GetStartDelay()
		{
			return StartDelay.ToTimeSpan(TimeSpan.FromMilliseconds(200));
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
