/*
 * Produces randomized delays that grow with each call: a slot counter advances and is clamped to
 * the configured slot range, a random slot is drawn below it, and the delay is two to that power
 * times the slot duration, then clamped to the optional minimum and maximum delay.
 */
using Platform.Services;
using System;

namespace Platform.Delays
{
    public class ExponentialBackoffDelayAlgorithm : IDelayAlgorithm
    {
        private readonly IRandomService Random;
        private readonly ExponentialBackoffDelaySettings Settings;

        /// <summary>
        /// Kept between the slot limits by GetDelay; if MinimumSlot exceeds MaximumSlot, the
        /// minimum wins. With the defaults the counter goes 1, 2, … up to 8, then stays there.
        /// </summary>
        private int CurrentSlot;

        public ExponentialBackoffDelayAlgorithm(IRandomService random = null, ExponentialBackoffDelaySettings settings = null)
        {
            Random = random ?? new RandomService();
            Settings = settings ?? new ExponentialBackoffDelaySettings();
        }

        public TimeSpan GetDelay()
		{
			var MinimumSlot = Settings.MinimumSlot ?? 1;
			var MaximumSlot = Settings.MaximumSlot ?? 8;

			CurrentSlot = Math.Max(Math.Min(CurrentSlot + 1, MaximumSlot), MinimumSlot);

			var Slot = Random.Next(0, CurrentSlot);
			var Delay = TimeSpan.FromSeconds(Math.Pow(2, Slot) * Settings.GetSlotDuration().TotalSeconds);

			var MinimumDelay = Settings.GetMinimumDelay();
			var MaximumDelay = Settings.GetMaximumDelay();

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
            // Reset to 0, so the next GetDelay starts again at MinimumSlot.
            CurrentSlot = 0;
        }
	}
}
