/*
 * Repeatedly calls OnRunAsync on the inherited worker loop and uses the delay it returns to
 * schedule the next run. A null delay waits until Run is called, zero or negative reruns at once,
 * and a positive span waits that long or until Run signals. Failures are logged and retried after
 * ErrorRetryPeriod, and Run can also cut that retry wait short.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Platform.Logging;
using Platform.Services;
using Platform.Tasks;

namespace Platform.Modules.Implementation
{

    // ---------------------------------------------------------------------

    public abstract class ModuleTaskWithCommand : ModuleTaskWithWorker
    {

        // *** Attributes ***

        private readonly ILogger                 Logger;
        private          AsyncAutoResetEvent     _RunEvent;

        // *** Construction ***

        public ModuleTaskWithCommand(ILoggerFactory loggerFactory = null, IRandomService randomService = null) : base(loggerFactory, randomService)
        {
            Logger          = loggerFactory?.CreateLogger<ModuleTaskWithCommand>();
            // Starts signalled, so after the first run the first wait returns immediately and
            // OnRunAsync runs a second time without delay.
            _RunEvent       = new AsyncAutoResetEvent(true);
        }

        // *** Properties ***

        protected virtual TimeSpan ErrorRetryPeriod => TimeSpan.FromSeconds(10.0);

        // *** Methods ***
        
        public void Run()
        {
            try
            {
                _RunEvent?.Set();
            }
            catch (ObjectDisposedException) { }
        }

        // *** ModuleTaskWithWorker Methods ***

        protected override async Task OnWorkAsync(CancellationToken cancellationToken)
        {
            while (true)
            {
                try
                {
                    TimeSpan?   autoRunTimeSpan;

                    using (var section = new LoggerSection(Logger, LogLevel.Trace, "Run", LoggerContext))
                    {
                        autoRunTimeSpan = await OnRunAsync(cancellationToken);
                    }

                    if (autoRunTimeSpan == null)
                    {
                        Logger?.Debug(LoggerContext, "No auto run");

                        // An infinite timeout means that only Run or cancellation ends the wait.
                        autoRunTimeSpan = System.Threading.Timeout.InfiniteTimeSpan;
                    }
                    else if (autoRunTimeSpan.Value <= TimeSpan.Zero) autoRunTimeSpan = TimeSpan.Zero;
                    else Logger?.Debug(LoggerContext, $"Next auto run in {autoRunTimeSpan}");

                    if (autoRunTimeSpan.Value != TimeSpan.Zero)
                    {
                        // True when Run signalled the event and false on timeout; both lead to
                        // another pass of the loop.
                        if (await _RunEvent.WaitAsync(autoRunTimeSpan.Value, cancellationToken)) continue;
                    }
                }
                catch (Exception exception)
                {
                    // Turns a failure caused by cancellation into an OperationCanceledException
                    // that leaves the loop, instead of logging it and retrying.
                    cancellationToken.ThrowIfCancellationRequested();

                    Logger?.Error(LoggerContext, exception, "Error running command, retry in 10s");

                    // A Run call ends this retry wait early, and cancellation here throws out of
                    // the method.
                    await _RunEvent.WaitAsync(ErrorRetryPeriod, cancellationToken);
                }
            }
        }

        protected abstract Task<TimeSpan?> OnRunAsync(CancellationToken cancellationToken);

    }

}
