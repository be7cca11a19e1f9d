/*
 * Holds the backoff settings as strings and converts them with the ToTimeSpan extension on every
 * read. MinimumSlot and MaximumSlot stay nullable so the algorithm can apply its defaults of 1 and
 * 8.
 */
namespace Platform.Delays
{
    using Platform.Extensions;
    using System;

    public class ExponentialBackoffDelaySettings
    {
        public String SlotDuration { get; set; }
        public String MinimumDelay { get; set; }
        public String MaximumDelay { get; set; }
        public Int32? MinimumSlot { get; set; }
        public Int32? MaximumSlot { get; set; }

        public TimeSpan GetSlotDuration()
        {
            // 200 ms is passed to ToTimeSpan as the fallback value.
            var result = SlotDuration.ToTimeSpan(TimeSpan.FromMilliseconds(200));
            return result;
        }

        public TimeSpan? GetMinimumDelay()
        {
            // A null result means the algorithm applies no lower bound.
            var result = MinimumDelay.ToTimeSpan();
            return result;
        }

        public TimeSpan? GetMaximumDelay()
        {
            var result = MaximumDelay.ToTimeSpan();
            return result;
        }
    }
}
