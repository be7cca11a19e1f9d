/*
 * Produces delays that double on every call until they reach the maximum, returning the value held
 * before doubling and clamped to the limits.
 */
using System;

namespace Platform.Delays
{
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
			var Delay = CurrentDelay;

			var MinimumDelay = Settings.GetMinimumDelay();
			var MaximumDelay = Settings.GetMaximumDelay();

			// For example, start 1s and max 5s gives 1s, 2s, 4s, then 5s. The stored delay jumps
			// to 8s, gets capped to 5s on the next call, and stays there.
			if (MaximumDelay.HasValue && CurrentDelay >= MaximumDelay.Value)
			{
				CurrentDelay = MaximumDelay.Value;
			}
			else
			{
				CurrentDelay += CurrentDelay;
			}

			if (MinimumDelay.HasValue && Delay < MinimumDelay.Value)
			{
				Delay = MinimumDelay.Value;
			}

			if (MaximumDelay.HasValue && Delay > MaximumDelay.Value)
			{
				Delay = MaximumDelay.Value;
			}

			return Delay;
		}

        public void Start()
        {
            // Start returns to the start delay; limits are applied per call, and the maximum also
            // caps the stored delay.
            CurrentDelay = Settings.GetStartDelay();
        }

    }
}
