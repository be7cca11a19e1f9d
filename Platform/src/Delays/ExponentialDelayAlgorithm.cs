/*
 * Returns a delay that doubles after each call, starting from the configured start delay. The
 * returned value is clamped to the optional minimum and maximum, and Start restores the start
 * delay.
 */
namespace Platform.Delays
{
    using System;

    public class ExponentialDelayAlgorithm : IDelayAlgorithm
    {
        private readonly ExponentialDelaySettings Settings;
        private TimeSpan CurrentDelay;

        public ExponentialDelayAlgorithm(ExponentialDelaySettings settings = null)
        {
            Settings = settings ?? new ExponentialDelaySettings();
            CurrentDelay = Settings.GetStartDelay();
        }

        public TimeSpan GetDelay()
        {
            // The value before doubling is returned. With a 200 ms start and a 1 s maximum, the
            // calls yield 200, 400 and 800 ms, then 1600 ms clamped to 1 s, after which doubling
            // stops.
            var result = CurrentDelay;
            var maximumDelay = Settings.GetMaximumDelay();
            // Doubling stops once the delay reaches MaximumDelay; without a maximum, TimeSpan
            // overflows after enough calls unless Start is called.
            if (!maximumDelay.HasValue || CurrentDelay < maximumDelay.Value)
            {
                CurrentDelay += CurrentDelay;
            }

            var minimumDelay = Settings.GetMinimumDelay();
            if (minimumDelay.HasValue && result < minimumDelay.Value)
            {
                result = minimumDelay.Value;
            }
            if (maximumDelay.HasValue && result > maximumDelay.Value)
            {
                result = maximumDelay.Value;
            }
            return result;
        }

        public void Start()
        {
            CurrentDelay = Settings.GetStartDelay();
        }
    }
}
