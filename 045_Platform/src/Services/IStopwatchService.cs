using System;

namespace Platform.Services
{
    public interface IStopwatchService
    {
        /// <summary>
        /// Time measured since the stopwatch began.
        /// </summary>
        TimeSpan Elapsed { get; }
    }
}
