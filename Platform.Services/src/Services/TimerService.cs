using System.Reactive.Subjects;
using System.Timers;
using Platform.DependencyInjection;
using Timer = System.Timers.Timer;

namespace Platform.Services;

/// <summary>
/// Provides an implementation of the <see cref="ITimerService"/> interface that wraps a <see cref="Timer"/> instance
/// to exposes timer-based events.
/// </summary>
/// <remarks>
/// This object is the publisher of the built-in event <see cref="Timer.Elapsed"/> provided by the inner timer.
/// </remarks>
[Singleton(typeof(ITimerService))]
public class TimerService : ITimerService
{
    /// <summary>
    /// An inner <see cref="Timer"/> instance used to emit events.
    /// </summary>
    private Timer _Timer = new Timer();

    /// <summary>
    /// An inner <see cref="ISubject{TSource, TResult}"/> subject that manages events.
    /// </summary>
    private Subject<ElapsedEventArgs> _Subject = new Subject<ElapsedEventArgs>();

    /// <summary>
    /// Default constructor.
    /// </summary>
    public TimerService()
    {
        // Timer events are forwarded to the subject, which relays them to all current subscribers
        // on the timer's thread.
        _Timer.Elapsed += _Timer_Elapsed;
    }

    /// <summary>
    /// Finalization logic for <see cref="TimerService"/>.
    /// </summary>
    ~TimerService()
    {
        // The finalizer path releases nothing, because the timer and subject are managed objects
        // that may already be finalized.
        Dispose(false);
    }

    /// <summary>
    /// Dispsoes all internal resources.
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Dispsoes all internal resources. This method is invoked by both the finalizer and manually.
    /// </summary>
    /// <param name="disposing">Determines whether this method was invoked manually by client code
    ///     (<c>true</c>) or by the finalizer (<c>false</c>).</param>
    protected virtual void Dispose(bool disposing)
    {
        if (disposing)
        {
            _Timer.Dispose();
            // Completing the subject signals the end of events to subscribers; the timer is
            // disposed first so no tick arrives after completion.
            _Subject.OnCompleted();
        }
    }

    /// <summary>
    /// Adds an observer to the event published by this object.
    /// </summary>
    /// <param name="observer">An object observing this instance and looking for elapsed events.</param>
    public IDisposable Subscribe(IObserver<ElapsedEventArgs> observer)
    {
        return _Subject.Subscribe(observer);
    }

    /// <summary>
    /// Handles Elapsed events emitted by the internal timer.
    /// </summary>
    private void _Timer_Elapsed(object sender, ElapsedEventArgs e)
    {
        _Subject.OnNext(e);
    }

    /// <summary>
    /// Starts the inner timer.
    /// </summary>
    public void Start() => _Timer.Start();

    /// <summary>
    /// Stops the inner timer.
    /// </summary>
    public void Stop() => _Timer.Stop();


    /// <summary>
    /// Gets or sets whether this timer will automatically restart once the specified <see cref="Interval"/>
    /// has elapsed.
    /// </summary>
    public bool AutoReset
    {
        get => _Timer.AutoReset;
        set => _Timer.AutoReset = value;
    }

    /// <summary>
    /// Gets or sets the exact duration of time between emitted events.
    /// </summary>
    public TimeSpan Interval
    {
        get => TimeSpan.FromMilliseconds(_Timer.Interval);
        // Timer rejects intervals of zero or less, so a non-positive TimeSpan throws here.
        set => _Timer.Interval = value.TotalMilliseconds;
    }
}
