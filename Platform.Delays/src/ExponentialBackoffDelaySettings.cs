/*
 * Holds exponential-backoff settings as strings plus optional slot bounds, and converts the
 * duration strings to TimeSpan values through ToTimeSpan on each call.
 */
using System;

namespace Platform.Delays
{
    public class ExponentialBackoffDelaySettings
    {
        public string SlotDuration { get; set; }
        public string MinimumDelay { get; set; }
        public string MaximumDelay { get; set; }
        public int? MinimumSlot { get; set; }
        public int? MaximumSlot { get; set; }
        /// <summary>
        /// The slot duration gets a 200 ms fallback, while the delay bounds get none and may come
        /// back null.
        /// </summary>
        public TimeSpan GetSlotDuration() => SlotDuration.ToTimeSpan(TimeSpan.FromMilliseconds(200));
        public TimeSpan? GetMinimumDelay() => MinimumDelay.ToTimeSpan();
        public TimeSpan? GetMaximumDelay() => MaximumDelay.ToTimeSpan();
    }
}
