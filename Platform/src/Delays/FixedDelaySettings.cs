/*
 * Holds the fixed delay as a string, parsed through ToTimeSpan with 10 seconds passed as the
 * fallback.
 */
namespace Platform.Delays
{
    using Platform.Extensions;
    using System;

    public class FixedDelaySettings
    {
        public String Delay { get; set; }

        public TimeSpan GetDelay()
        {
            var result = Delay.ToTimeSpan(TimeSpan.FromSeconds(10));
            return result;
        }
    }
}
