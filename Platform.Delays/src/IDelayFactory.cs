/*
 * Declares a factory with one method per delay algorithm. Each method takes optional settings, and
 * passing null leaves the choice of settings to the implementation.
 */
using Platform.Delays.Options;

namespace Platform.Delays
{
	public interface IDelayFactory
	{
		IDelayAlgorithm CreateExponentialBackoffDelayAlgorithm(ExponentialBackoffDelaySettings? settings = null);
		IDelayAlgorithm CreateExponentialDelayAlgorithm(ExponentialDelaySettings? settings = null);
		IDelayAlgorithm CreateFixedDelayAlgorithm(FixedDelaySettings? settings = null);
		IDelayAlgorithm CreateLineairDelayAlgorithm(LineairDelaySettings? settings = null);
	}
}
