/*
 * String settings for the doubling delay, parsed through ToTimeSpan each time the algorithm reads
 * them, so edits apply to the next GetDelay. StartDelay passes 200 ms as its fallback, and a null
 * minimum or maximum leaves that bound unapplied.
 */
namespace Platform.Delays
{
    using Platform.Extensions;
    using System;

    public class ExponentialDelaySettings
    {
        public String StartDelay { get; set; }
        public String MinimumDelay { get; set; }
        public String MaximumDelay { get; set; }

        public TimeSpan GetStartDelay()
        {
            var result = StartDelay.ToTimeSpan(TimeSpan.FromMilliseconds(200));
            return result;
        }

        public TimeSpan? GetMinimumDelay()
        {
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
