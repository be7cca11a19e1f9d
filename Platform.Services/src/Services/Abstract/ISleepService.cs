/*
 * Declares blocking and asynchronous waiting for a duration, with the async form optionally
 * cancellable.
 */
namespace Platform.Services.Abstract;
using System;
using System.Threading;
using System.Threading.Tasks;

public interface ISleepService
{
    void Sleep(TimeSpan duration);
    Task SleepAsync(TimeSpan duration, CancellationToken cancellationToken = default);
}
