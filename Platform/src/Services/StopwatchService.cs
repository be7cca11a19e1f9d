/*
 * Measures time since construction: the stopwatch starts in the constructor, and Elapsed reads it
 * without stopping it.
 */
namespace Platform.Services
{
    using System;
    using System.Diagnostics;

    public class StopwatchService : IStopwatchService
    {
        private Stopwatch _Stopwatch;

        public StopwatchService()
        {
            _Stopwatch = Stopwatch.StartNew();
        }

        public TimeSpan Elapsed => _Stopwatch.Elapsed;
    }
}
