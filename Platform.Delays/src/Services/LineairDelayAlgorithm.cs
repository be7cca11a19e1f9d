/*
 * Produces linearly growing delays. Each GetDelay call returns the stored delay and then adds the
 * start delay, so the defaults give 200, 400 and 600 ms. Start rewinds the sequence to its first
 * step.
 */
using Platform.Delays.Options;
using Platform.DependencyInjection;

namespace Platform.Delays.Services
{
	[Transient]
	public class LineairDelayAlgorithm : IDelayAlgorithm
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="LineairDelayAlgorithm"/> class.
		/// </summary>
		public LineairDelayAlgorithm(LineairDelaySettings? settings = null)
		{
			Settings = settings ?? new LineairDelaySettings();
			CurrentDelay = Settings.GetStartDelay();
		}

		private readonly LineairDelaySettings? Settings;

		private TimeSpan CurrentDelay;

		public TimeSpan GetDelay()
		{
			TimeSpan delay = CurrentDelay;
			// Only the returned value is clamped, and the stored delay keeps growing past the
			// maximum, so once capped every call returns the maximum.
			CurrentDelay += Settings.GetStartDelay();

			TimeSpan? minimumDelay = Settings.GetMinimumDelay();
			TimeSpan? maximumDelay = Settings.GetMaximumDelay();

			if (minimumDelay != null && delay < minimumDelay)
			{
				delay = minimumDelay.Value;
			}

			if (maximumDelay != null && delay > maximumDelay)
			{
				delay = maximumDelay.Value;
			}

			return delay;
		}

		public void Start()
		{
			CurrentDelay = Settings.GetStartDelay();
		}
	}
}
