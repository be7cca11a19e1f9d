/*
 * Holds the fixed delay string, which falls back to ten seconds.
 */
namespace Platform.Delays.Options
{
	public class FixedDelaySettings
	{
		public String? Delay { get; set; }

		public TimeSpan GetDelay()
		{
			return Delay.ToTimeSpan(TimeSpan.FromSeconds(10));
		}
	}
}
