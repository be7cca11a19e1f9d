/*
 * Declares blocking and awaitable pauses of a given duration; the awaitable one accepts a
 * cancellation token.
 */
using System;

namespace Platform.Services
{
    public interface ISleepService
    {
        void Sleep(TimeSpan duration);

        System.Threading.Tasks.Task SleepAsync(TimeSpan duration, System.Threading.CancellationToken cancellationToken = default(System.Threading.CancellationToken));
    }
}
