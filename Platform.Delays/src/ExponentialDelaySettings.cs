/*
 * Holds exponential-delay settings as strings and converts them to TimeSpan values on each Get
 * call.
 */
using System;

namespace Platform.Delays
{
    public class ExponentialDelaySettings
    {
        public string StartDelay { get; set; }
        public string MinimumDelay { get; set; }
        public string MaximumDelay { get; set; }
        /// <summary>
        /// The start delay falls back to 200 ms, while the bounds stay nullable.
        /// </summary>
        public TimeSpan GetStartDelay() => StartDelay.ToTimeSpan(TimeSpan.FromMilliseconds(200));
        public TimeSpan? GetMinimumDelay() => MinimumDelay.ToTimeSpan();
        public TimeSpan? GetMaximumDelay() => MaximumDelay.ToTimeSpan();
    }
}
