/*
 * Implements pauses with Thread.Sleep, which blocks the calling thread, and with Task.Delay, whose
 * task ends cancelled if the token fires first.
 */
namespace Platform.Services
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public class SleepService : ISleepService
    {
        public void Sleep(TimeSpan duration)
        {
            Thread.Sleep(duration);
        }

        public Task SleepAsync(TimeSpan duration, CancellationToken cancellationToken = default)
        {
            return Task.Delay(duration, cancellationToken);
        }
    }
}
