using Platform.DependencyInjection;

namespace Platform.Services;

/// <summary>
/// Provides a container for a timestamp.
/// </summary>
[Singleton(typeof(ITimestampService))]
public class TimestampService : ITimestampService
{
    /// <summary>
    /// The last captured timestamp value.
    /// </summary>
    private DateTimeOffset LastTimestamp;

    /// <summary>
    /// The <see cref="IClockService"/> instance used to populate the timestamp.
    /// </summary>
    private readonly IClockService ClockService;

    /// <summary>
    /// A increment to use when collision occurs.
    /// </summary>
    private readonly TimeSpan Increment;

    /// <summary>
    /// A lock used for thread-safety.
    /// </summary>
    private readonly object LockObject;

    /// <summary>
    /// Default constructor.
    /// </summary>
    public TimestampService(IClockService clockService)
    {
        ClockService = clockService;

        // 0.0001 ms equals one tick, the smallest DateTimeOffset step.
        Increment = TimeSpan.FromMilliseconds(0.0001d);

        LockObject = new object();
    }

    /// <summary>
    /// Gets a unique timestamp.
    /// </summary>
    public DateTimeOffset GetNextTimestamp()
    {
        // The clock is read outside the lock, so a reading can be older than the last value
        // handed out by another thread; the check below covers that.
        var timestamp = ClockService.Now;

        lock (LockObject)
        {
            // A repeated or earlier reading is moved one tick past the last value, so results are
            // strictly increasing even when the clock repeats or goes backward.
            if (timestamp <= LastTimestamp)
            {
                timestamp = LastTimestamp + Increment;
            }
            LastTimestamp = timestamp;
            return timestamp;
        }
    }
}
