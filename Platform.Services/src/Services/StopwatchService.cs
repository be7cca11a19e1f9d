using System.Diagnostics;
using Platform.DependencyInjection;
using Platform.Models;

namespace Platform.Services;

/// <summary>
/// Provides an implementation of the <see cref="IStopwatchService"/> interface that measures an elapsed difference
/// between two points in time.
/// </summary>
[Singleton(typeof(IStopwatchService))]
public class StopwatchService : IStopwatchService
{
    /// <summary>
    /// The clock service providing date-time values.
    /// </summary>
    private readonly IClockService _ClockService;

    /// <summary>
    /// The default stopwatch instance.
    /// </summary>
    private readonly Stopwatch _Stopwatch;

    /// <summary>
    /// The instance creation timestamp.
    /// </summary>
    private readonly DateTimeOffset _StartDateTime;

    /// <summary>
    /// Default constructor.
    /// </summary>
    /// <param name="clockService">An <see cref="IClockService"/> implementation.</param>
    public StopwatchService(
        IClockService clockService)
    {
        _ClockService = clockService;
        // Wall-clock start and monotonic stopwatch begin together, so StartDateTime plus Elapsed
        // tracks the current time.
        _StartDateTime = clockService.Now;
        _Stopwatch = Stopwatch.StartNew();
    }

    /// <summary>
    /// Gets a current elapsed time since <see cref="StartDateTime"/>.
    /// </summary>
    public TimeSpan Elapsed => _Stopwatch.Elapsed;

    /// <summary>
    /// Gets a timestamp for the instance creation.
    /// </summary>
    public DateTimeOffset StartDateTime => _StartDateTime;

    /// <summary>
    /// Gets a timestamp for the current date.
    /// </summary>
    public DateTimeOffset CurrentDateTime => _ClockService.Now;

    /// <summary>
    /// Gets the current elapsed application moment.
    /// </summary>
    /// <returns>A new instance.</returns>
    public ApplicationMoment GetMoment()
    {
        // Pairs a clock reading with the monotonic elapsed time, which is unaffected by clock
        // adjustments.
        return new ApplicationMoment(CurrentDateTime, Elapsed);
    }
}
