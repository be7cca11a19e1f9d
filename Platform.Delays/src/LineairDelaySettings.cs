/*
 * Delay settings held as strings and converted with ToTimeSpan; the start delay passes a 200 ms
 * default, while minimum and maximum may return null.
 */
using System;

namespace Platform.Delays
{
	public class LineairDelaySettings
	{
		public string StartDelay { get; set; }

		public string MinimumDelay { get; set; }

		public string MaximumDelay { get; set; }

		public TimeSpan GetStartDelay() => StartDelay.ToTimeSpan(TimeSpan.FromMilliseconds(200));

		public TimeSpan? GetMinimumDelay() => MinimumDelay.ToTimeSpan();

		public TimeSpan? GetMaximumDelay() => MaximumDelay.ToTimeSpan();
	}
}
