/*
 * Turns a System.Timers.Timer into an observable: each Elapsed event is pushed to the subject's
 * subscribers. Start, Stop, Interval and AutoReset pass straight through to the timer, and
 * disposing it ends the sequence.
 */
namespace Platform.Services
{
    using System;
    using System.Reactive.Subjects;
    using System.Timers;

    public class TimerService : ITimerService
    {
        private Timer _Timer = new Timer();
        private Subject<ElapsedEventArgs> _Subject = new Subject<ElapsedEventArgs>();

        public TimerService()
        {
            _Timer.Elapsed += _Timer_Elapsed;
        }

        ~TimerService()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _Timer.Dispose();
                // The subject is completed after the timer is disposed, which sends OnCompleted to
                // subscribers; the finalizer path does nothing because disposing is false.
                _Subject.OnCompleted();
            }
        }

        public IDisposable Subscribe(IObserver<ElapsedEventArgs> observer)
        {
            var result = _Subject.Subscribe(observer);
            return result;
        }

        private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Elapsed is raised on thread-pool threads, so observers receive OnNext on those
            // threads.
            _Subject.OnNext(e);
        }

        public void Start()
        {
            _Timer.Start();
        }

        public void Stop()
        {
            _Timer.Stop();
        }

        public bool AutoReset
        {
            get => _Timer.AutoReset;
            set => _Timer.AutoReset = value;
        }

        public System.TimeSpan Interval
        {
            get => System.TimeSpan.FromMilliseconds(_Timer.Interval);
            // The timer stores the interval as milliseconds in a double, so 1.5 seconds becomes
            // 1500.
            set => _Timer.Interval = value.TotalMilliseconds;
        }
    }
}
