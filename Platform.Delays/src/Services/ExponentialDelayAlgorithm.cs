using Platform.Delays.Options;
using Platform.DependencyInjection;

namespace Platform.Delays.Services
{
	[Transient]
	public class ExponentialDelayAlgorithm : IDelayAlgorithm
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="ExponentialDelayAlgorithm"/> class.
		/// </summary>
		public ExponentialDelayAlgorithm(ExponentialDelaySettings? settings = null)
		{
			Settings = settings ?? new ExponentialDelaySettings();
			CurrentDelay = Settings.GetStartDelay();
		}

		private readonly ExponentialDelaySettings? Settings;

		private TimeSpan CurrentDelay;

		public TimeSpan GetDelay()
		{
			TimeSpan delay = CurrentDelay;
			// The stored delay doubles after each call: 200 ms, 400 ms, 800 ms and so on, and is
			// held at the maximum delay when one is set.
			CurrentDelay += CurrentDelay;

			TimeSpan? minimumDelay = Settings.GetMinimumDelay();
			TimeSpan? maximumDelay = Settings.GetMaximumDelay();

			if (maximumDelay != null && CurrentDelay > maximumDelay)
			{
				CurrentDelay = maximumDelay.Value;
			}

			if (minimumDelay != null && delay < minimumDelay)
			{
				delay = minimumDelay.Value;
			}

			if (maximumDelay != null && delay > maximumDelay)
			{
				delay = maximumDelay.Value;
			}

			// A zero start delay would stay zero forever, so the clamped value seeds the next
			// doubling instead; with a 1 s minimum this gives 1 s, then 2 s.
			if (CurrentDelay == TimeSpan.Zero)
			{
				CurrentDelay = delay + delay;
			}

			return delay;
		}

		public void Start()
		{
			CurrentDelay = Settings.GetStartDelay();
		}
	}
}
