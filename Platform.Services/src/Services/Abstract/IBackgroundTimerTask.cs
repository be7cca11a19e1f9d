/*
 * Runs work at a given time and returns the wait before the next run.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Services.Abstract
{
    public interface IBackgroundTimerTask
    {
        Task<TimeSpan?> RunAsync(DateTimeOffset now, CancellationToken cancellationToken);
    }
}
