using System;

namespace Platform.Services
{
    public interface IStopwatchService
    {
        /// <summary>
        /// Time measured since the stopwatch began.
        /// </summary>
        TimeSpan Elapsed { get; }

        /// <summary>
        /// The current clock time paired with Elapsed (002's WorkerBackgroundTask runs on it).
        /// </summary>
        Models.ApplicationMoment GetMoment();
    }
}
