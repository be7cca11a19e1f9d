/*
 * A timer that publishes each elapsed event to observers, with start, stop, interval and
 * auto-reset controls.
 */
namespace Platform.Services
{
    using System;
    using System.Reactive;
    using System.Timers;

    public interface ITimerService : IObservable<ElapsedEventArgs>, IDisposable
    {
        void Start();
        void Stop();
        TimeSpan Interval { get; set; }
        bool AutoReset { get; set; }
    }
}
