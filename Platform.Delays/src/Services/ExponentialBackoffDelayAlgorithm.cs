using Platform.Delays.Options;
using Platform.DependencyInjection;

namespace Platform.Delays.Services
{
	[Transient]
	public class ExponentialBackoffDelayAlgorithm : IDelayAlgorithm
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ExponentialBackoffDelayAlgorithm"/> class.
		/// </summary>
		/// <param name="random">Random service</param>
		public ExponentialBackoffDelayAlgorithm(IRandomService random, ExponentialBackoffDelaySettings? settings = null)
		{
			Random = random;
			Settings = settings ?? new ExponentialBackoffDelaySettings();
		}

		private readonly IRandomService Random;
		private readonly ExponentialBackoffDelaySettings? Settings;

		private int CurrentSlot;

		public TimeSpan GetDelay()
		{
			int minimumSlot = Settings.MinimumSlot ?? 1;
			int maximumSlot = Settings.MaximumSlot ?? 8;

			// The slot grows by one per call and is held between MinimumSlot and MaximumSlot; with
			// the defaults it runs 1, 2, 3 up to 8 and stays there.
			CurrentSlot = Math.Max(Math.Min(CurrentSlot + 1, maximumSlot), minimumSlot);

			// The exponent is drawn from 0 up to, not including, CurrentSlot (IRandomService's maximum
			// is inclusive), so at slot 3 with a 200 ms slot the wait is 200, 400 or 800 ms.
			int exponent = Random.Next(0, Math.Max(CurrentSlot - 1, 0));
			double slotCount = Math.Pow(2.0, exponent);
			double slotDurationInSeconds = Settings.GetSlotDuration().TotalSeconds;

			TimeSpan waitTime = TimeSpan.FromSeconds(slotCount * slotDurationInSeconds);

			TimeSpan? minimumWaitTime = Settings.GetMinimumDelay();
			TimeSpan? maximumWaitTime = Settings.GetMaximumDelay();

			// The minimum is applied before the maximum, so if the bounds overlap the maximum
			// wins.
			if (minimumWaitTime != null && waitTime < minimumWaitTime)
			{
				waitTime = minimumWaitTime.Value;
			}

			if (maximumWaitTime != null && waitTime > maximumWaitTime)
			{
				waitTime = maximumWaitTime.Value;
			}

			return waitTime;
		}

		public void Start()
		{
			// Reset to 0 so the next GetDelay begins again at the minimum slot.
			CurrentSlot = 0;
		}
	}
}
