/*
 * Produces a linearly growing delay. Each GetDelay call returns the current delay clamped to the
 * optional bounds, then adds the start delay for the next call, and Start resets the sequence.
 */
using Platform.Delays.Options;
using System;

namespace Platform.Delays
{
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
            var currentDelay = CurrentDelay;

            // The stored delay grows unclamped, and only the returned copy is clamped. With a 200
            // ms start and a 500 ms maximum, calls return 200, 400, 500, 500 ms.
            CurrentDelay += Settings.GetStartDelay();

            var minimumDelay = Settings.GetMinimumDelay();
            var maximumDelay = Settings.GetMaximumDelay();

            if (minimumDelay != null && currentDelay < minimumDelay.Value)
                currentDelay = minimumDelay.Value;
            // The maximum is checked last, so it wins when the minimum exceeds it.
            if (maximumDelay != null && currentDelay > maximumDelay.Value)
                currentDelay = maximumDelay.Value;

            return currentDelay;
        }

        public void Start()
        {
            CurrentDelay = Settings.GetStartDelay();
        }
    }
}
