using Platform.DependencyInjection;

namespace Platform.Services;

/// <summary>
/// Provides an implementation of the <see cref="ISleepService"/> interface.
/// </summary>
[Singleton(typeof(ISleepService))]
public class SleepService : ISleepService
{
    /// <summary>
    /// Pauses execution for the specified amount of time.
    /// </summary>
    /// <param name="duration">A time duration to pause.</param>
    public void Sleep(TimeSpan duration)
    {
        // Blocks the calling thread; use SleepAsync on asynchronous paths.
        Thread.Sleep(duration);
    }

    /// <summary>
    /// Pauses execution for the specified amount of time.
    /// </summary>
    /// <param name="duration">A time duration to pause.</param>
    public Task SleepAsync(TimeSpan duration, CancellationToken cancellationToken = default)
    {
        // A cancelled token ends the returned task as cancelled rather than completing it
        // normally.
        return Task.Delay(duration, cancellationToken);
    }
}
