/*
 * Produces random delays whose possible range widens with each call. A slot counter grows up to a
 * ceiling, and a random exponent is drawn below it. The slot duration is then scaled by two to
 * that power and clamped to the optional minimum and maximum delay. Start resets the counter.
 */
namespace Platform.Delays
{
    using Services;
    using System;
    using Extensions;

    public class ExponentialBackoffDelayAlgorithm : IDelayAlgorithm
    {
        private readonly IRandomService Random;
        private readonly ExponentialBackoffDelaySettings Settings;
        private int CurrentSlot;

        public ExponentialBackoffDelayAlgorithm(IRandomService random = null, ExponentialBackoffDelaySettings settings = null)
        {
            Random = random ?? new RandomService();
            Settings = settings ?? new ExponentialBackoffDelaySettings();
        }

        public TimeSpan GetDelay()
        {
            var minimumSlot = Settings.MinimumSlot ?? 1;
            var maximumSlot = Settings.MaximumSlot ?? 8;
            // Max is applied after Min, so a MinimumSlot above MaximumSlot wins: with 10 and 8 the
            // slot is 10.
            CurrentSlot = Math.Max(Math.Min(CurrentSlot + 1, maximumSlot), minimumSlot);

            // RandomService uses an exclusive upper bound. With the defaults the first call draws
            // 0 (200 ms) and the second draws 0 or 1 (200 or 400 ms). From the eighth call on it
            // draws 0 to 7, giving at most 25.6 s.
            var slot = Random.Next(0, CurrentSlot);

            var result = TimeSpan.FromSeconds(Math.Pow(2, slot) * Settings.GetSlotDuration().TotalSeconds);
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
            CurrentSlot = 0;
        }
    }
}
