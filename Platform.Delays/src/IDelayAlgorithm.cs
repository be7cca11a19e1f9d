/*
 * Contract for a restartable delay sequence: Start resets it, GetDelay yields the next wait.
 */
namespace Platform.Delays
{
	public interface IDelayAlgorithm
	{
		TimeSpan GetDelay();
		void Start();
	}
}
