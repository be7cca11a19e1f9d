/*
 * Declares a startable, stoppable, disposable timer whose elapsed events are observed through
 * IObservable<ElapsedEventArgs>.
 */
using System;
using System.Timers;

namespace Platform.Services.Abstract;

public interface ITimerService : IObservable<ElapsedEventArgs>, IDisposable
{
    void Start();

    void Stop();
        
    TimeSpan Interval { get; set; }

    bool     AutoReset { get; set; }
}
