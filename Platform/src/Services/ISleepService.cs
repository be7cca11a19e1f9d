/*
 * Pauses either by blocking the calling thread or by returning a cancellable task.
 */
namespace Platform.Services
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;

    public interface ISleepService
    {
        void Sleep(TimeSpan duration);

        Task SleepAsync(TimeSpan duration, CancellationToken cancellationToken = default);
    }
}
