/*
 * Contract for delay sequences: Start resets the sequence and each GetDelay returns the next
 * delay.
 */
namespace Platform.Delays
{
    using System;

    public interface IDelayAlgorithm
    {
        TimeSpan GetDelay();

        void Start();
    }
}
