/*
 * Returns delays that grow by the start delay on each call, clamped to the optional minimum and
 * maximum; Start restores the start delay.
 */
namespace Platform.Delays
{
    using System;

    public class LineairDelayAlgorithm : IDelayAlgorithm
    {
        private readonly LineairDelaySettings Settings;
        private TimeSpan CurrentDelay;

        public LineairDelayAlgorithm(LineairDelaySettings settings = null)
        {
            Settings = settings ?? new LineairDelaySettings();
            CurrentDelay = Settings.GetStartDelay();
        }

        public TimeSpan GetDelay()
        {
            var result = CurrentDelay;
            // The step is the start delay and the growth never stops. With 200 ms and a 500 ms
            // maximum, the calls return 200, 400 and then 500 ms, while the internal value keeps
            // rising.
            CurrentDelay += Settings.GetStartDelay();

            var minimumDelay = Settings.GetMinimumDelay();
            var maximumDelay = Settings.GetMaximumDelay();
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
