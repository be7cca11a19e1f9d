/*
 * Declares a startable, stoppable, disposable timer with configurable interval whose elapsed
 * events reach observers.
 */
using System;

namespace Platform.Services
{
    public interface ITimerService : IObservable<System.Timers.ElapsedEventArgs>, IDisposable
    {
        void Start();

        void Stop();

        TimeSpan Interval { get; set; }

        bool AutoReset { get; set; }
    }
}
