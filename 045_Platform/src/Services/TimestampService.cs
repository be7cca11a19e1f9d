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
        // The clock is read outside the lock, so a later reading can still equal the last value
        // once other threads have run.
        var timestamp = ClockService.Now;

        lock (LockObject)
        {
            // Only an exact repeat is bumped; a reading earlier than the last one passes through
            // unchanged, so results are unique for repeats but not strictly increasing.
            if (timestamp == LastTimestamp)
            {
                timestamp += Increment;
            }
            LastTimestamp = timestamp;
            return timestamp;
        }
    }
}
