/*
 * Holds one fixed delay string, read with a ten-second fallback.
 */
using System;

namespace Platform.Delays
{
    public class FixedDelaySettings
    {
        public string Delay { get; set; }
        public TimeSpan GetDelay() => Delay.ToTimeSpan(TimeSpan.FromSeconds(10));
    }
}
