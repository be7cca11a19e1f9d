/*
 * Returns the same configured delay on every call; Start has nothing to reset.
 */
using System;

namespace Platform.Delays
{
	public class FixedDelayAlgorithm : IDelayAlgorithm
	{
		private readonly FixedDelaySettings Settings;

		public FixedDelayAlgorithm(FixedDelaySettings settings = null)
		{
			Settings = settings ?? new FixedDelaySettings();
		}

		public TimeSpan GetDelay()
		{
			return Settings.GetDelay();
		}

        public void Start()
        {  }
    }
}
