/*
 * Returns the same configured delay on every call; Start does nothing because there is no sequence
 * to reset.
 */
namespace Platform.Delays
{
    using System;

    public class FixedDelayAlgorithm : IDelayAlgorithm
    {
        private readonly FixedDelaySettings Settings;

        public FixedDelayAlgorithm(FixedDelaySettings settings = null)
        {
            Settings = settings ?? new FixedDelaySettings();
        }

        public TimeSpan GetDelay()
        {
            // This is read from the settings on each call, so a change to Delay takes effect
            // immediately.
            return Settings.GetDelay();
        }

        public void Start()
        {
        }
    }
}
