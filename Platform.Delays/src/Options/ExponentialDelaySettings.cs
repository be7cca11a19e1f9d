/*
 * Holds exponential delay settings as strings that are converted on every getter call. The start
 * delay falls back to 200 ms, while unset minimum and maximum delays leave no bound.
 */
namespace Platform.Delays.Options
{
	public class ExponentialDelaySettings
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
