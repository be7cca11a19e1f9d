using Platform.Delays.Options;
using Platform.DependencyInjection;

namespace Platform.Delays.Services
{
	[Transient]
	public class FixedDelayAlgorithm : IDelayAlgorithm
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="FixedDelayAlgorithm"/> class.
		/// </summary>
		public FixedDelayAlgorithm(FixedDelaySettings? settings = null)
		{
			Settings = settings ?? new FixedDelaySettings();
		}

		private readonly FixedDelaySettings? Settings;

		public TimeSpan GetDelay()
		{
			// Returns the configured delay every time, 10 s by default; there is no state to keep.
			return Settings.GetDelay();
		}

		/// <summary>
		/// Left empty because a fixed delay has nothing to reset.
		/// </summary>
		public void Start()
		{
		}
	}
}
