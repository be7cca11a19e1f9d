/*
 * Keeps a console host to a single running instance when configured. Before the base service
 * starts, a dedicated thread acquires a machine-wide named mutex, and startup waits until the
 * mutex is held, the wait times out, it is cancelled or it fails. StartAsync runs the acquisition
 * through StartSingleInstanceAsync, RunSingleInstance and TakeSingleInstance, and a
 * TaskCompletionSource carries the result back. StopAsync stops the base service first and then
 * signals the thread to release the mutex. The thread, its cancellation source and the completion
 * source are fields shared by start, the monitor thread and stop, so stop has nothing to cancel or
 * join unless start created them.
 */
using System;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Platform.DependencyInjection;
using Platform.Logging;

namespace Platform.Hosting;

[GenerateService<IConfiguration>(null, false)]
/// <summary>
/// Implements a generic asynchronous <see cref="BackgroundService"/> for hosting console applications.
/// </summary>
public partial class ConsoleHostBackgroundTask : HostBackgroundTask
{
    #region Public Methods

    /// <summary>
    /// Service Start Processing Function
    /// </summary>
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        // Any failure is logged and rethrown so that host startup fails instead of running a
        // second instance. This includes a timeout or cancellation while waiting for the mutex.
        try
        {
            Logger.Debug(message: "Host background service Start requested");

            // Completes only once the mutex is held, or at once if single-instance mode is off, so
            // the base service never starts before that.
            await StartSingleInstanceAsync(cancellationToken: cancellationToken);

            await base.StartAsync(cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            Logger.Error(ex: ex, message: "Host background service Start Failed");
            throw;
        }
    }

    /// <summary>
    /// Service Stop Processing Function
    /// </summary>
    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        // Stopping the base service first lets its work end before the single-instance lock is
        // given up.
        await base.StopAsync(cancellationToken: cancellationToken);

        Logger.Debug(message: "Host background service request stop single instance");
        
        // Cancels the monitor thread and waits for it to release the mutex; the caller's token is
        // not passed on.
        await StopSingleInstanceAsync(cancellationToken: default);
    }

    #endregion

    #region Implementation

    /// <summary>
    /// A mutex belongs to the thread that acquired it and must be released on that same thread.
    /// Async code can resume on a different pool thread, so a dedicated thread holds the mutex for
    /// the host's lifetime.
    /// </summary>
    Thread? Thread;

    /// <summary>
    /// Cancelled by StopSingleInstanceAsync, or by the start token while startup is waiting, to end
    /// the monitor thread's waits.
    /// </summary>
    CancellationTokenSource? MutexCancellationTokenSource;
    /// <summary>
    /// The monitor thread completes this to report acquired, cancelled or failed back to
    /// StartSingleInstanceAsync.
    /// </summary>
    TaskCompletionSource? MutexTaskCompletionSource;

    async Task StartSingleInstanceAsync(CancellationToken cancellationToken)
    {
        string singleInstance = Configuration.GetValue<string>(key: "App:SingleInstance", defaultValue: "No");
        // An empty value, or one matching "no" through IsLike, leaves single-instance mode off and
        // starts no thread.
        if (string.IsNullOrEmpty(value: singleInstance) || singleInstance.IsLike(target: "no"))
        {
            return;
        }

        string name = Configuration.GetValue<string>(key: "App:ApplicationName", defaultValue: "SingleInstanceMonitor");

        // "true" gives a zero wait, so startup fails at once if another process holds the mutex.
        // Any other value goes through ToTimeSpan with zero as the fallback; for example, a value
        // that converts to 30 seconds lets startup wait up to that long.
        TimeSpan time = singleInstance.IsLike(target: "true") ? TimeSpan.FromSeconds(value: 0) :
          singleInstance.ToTimeSpan(@default: TimeSpan.FromSeconds(value: 0));

        MutexCancellationTokenSource = new CancellationTokenSource();
          
        // Continuations run asynchronously so that TrySetResult on the monitor thread does not run
        // the rest of host startup inline on that thread and delay it reaching its wait.
        MutexTaskCompletionSource = new(creationOptions: TaskCreationOptions.RunContinuationsAsynchronously);

        using CancellationTokenRegistration registration = cancellationToken.Register(callback: () => MutexCancellationTokenSource.Cancel());

        Thread = new(start: () => RunSingleInstance(
                    name: name,
                    duration: time,
                    cancellationToken: MutexCancellationTokenSource.Token))
        {
            Name = "Single Instance Monitor"
        };

        Thread.Start();

        // The start token is linked only while awaiting here, through a registration disposed on
        // return. Cancelling that token later therefore does not release the mutex.
        await MutexTaskCompletionSource.Task;
    }

    Task StopSingleInstanceAsync(CancellationToken cancellationToken)
    {
        try
        {
            // Cancelling sets the monitor thread's waiter, which lets the thread release the mutex
            // and exit.
            MutexCancellationTokenSource?.Cancel();

            if (Thread != null)
            { 
                // Waits up to 20 seconds for the release. Any exception from cancelling or joining
                // is swallowed, so stopping carries on.
                Thread.Join(millisecondsTimeout: 20000);          
            }      
        }
        catch (Exception)
        {

        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Runs on the monitor thread: it takes the mutex, reports success, then holds it until the
    /// token is cancelled, and releases it on this same thread before the using block disposes it.
    /// </summary>
    void RunSingleInstance(
        string name,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        try
        {
            Logger.Debug(message: "Host Background Service Single Instance Started");

            using ManualResetEvent waiter = new(initialState: false);   

            using CancellationTokenRegistration cregistration = cancellationToken.Register(callback: () => waiter.Set());

            // Blocks until the mutex is owned, or throws. Because the waiter registration above is
            // already in place, a cancellation that arrives during acquisition still ends the
            // later WaitOne.
            using var mutex = TakeSingleInstance(name: name, duration: duration, cancellationToken: cancellationToken);
            {
                Logger.Debug(message: "Host Background Service Single Instance Taken");

                // Unblocks StartSingleInstanceAsync; from here the thread only parks until stop is
                // requested.
                MutexTaskCompletionSource?.TrySetResult();

                waiter.WaitOne();

                mutex.ReleaseMutex();

                Logger.Debug(message: "Host Background Service Single Instance Released");
            }
        }
        catch (OperationCanceledException)
        {
            Logger.Debug(message: "Host Background Service Single Instance Cancelled");

            // The awaiting StartAsync then sees a cancellation exception and rethrows it.
            MutexTaskCompletionSource?.TrySetCanceled();
        }
        catch (Exception ex)
        {
            Logger.Warning(ex: ex, message: "Host Background Service Single Instance Failed");

            // Timeouts and mutex errors land here and fault startup.
            MutexTaskCompletionSource?.TrySetException(exception: ex);
        }
    }

    /// <summary>
    /// Loops until it returns an owned mutex or throws. It throws OperationCanceledException when
    /// the token is cancelled, TimeoutException when the duration runs out, and rethrows any other
    /// error after disposing the mutex. Abandoned and access-denied cases retry after 100 ms.
    /// </summary>
    Mutex TakeSingleInstance(
        string name,
        TimeSpan duration,
        CancellationToken cancellationToken)
    {
        // With a zero duration this source is created already cancelled. The registration below
        // then sets the timeout event at once, so a held mutex gives TimeoutException immediately.
        using var source = new CancellationTokenSource(delay: duration);

        using var timeout = new ManualResetEvent(initialState: false);
        using var cancellation = new ManualResetEvent(initialState: false);

        using CancellationTokenRegistration cregistration = cancellationToken.Register(callback: () => cancellation.Set());

        // The cancellation and timeout tokens are turned into wait handles so they can be waited
        // on in one WaitAny call together with the mutex.
        CancellationToken timeoutToken = source.Token;

        using CancellationTokenRegistration tregistration = timeoutToken.Register(callback: () => timeout.Set());

        while (true)
        {
            cancellationToken.ThrowIfCancellationRequested(); // early out

            try
            {
                Logger.Trace(message: "Create Single Instance Mutex");

                // The Global\ prefix puts the name in the machine-wide namespace, so instances in
                // other sessions see the same mutex; created reports whether this call made it.
                var mutex = new Mutex(initiallyOwned: false, name: $@"Global\{name}", out bool created);

                try
                {
                    if (created)
                    {
                        Logger.Trace(message: "Set Single Instance Access Rights");

                        MutexSecurity acl = new();

                        // Only the creator sets the ACL. It grants full control to the world SID
                        // so processes under other accounts can open and wait on the mutex.
                        acl.AddAccessRule(
                            rule: new MutexAccessRule(
                                identity: new SecurityIdentifier(
                                    sidType: WellKnownSidType.WorldSid,
                                    domainSid: null),
                                eventRights: MutexRights.FullControl,
                                type: AccessControlType.Allow));

                        mutex.SetAccessControl(mutexSecurity: acl);
                    }

                    Logger.Trace(message: "Wait for Single Instance Mutex");

                    // A zero timeout tries to take the mutex without blocking.
                    if (mutex.WaitOne(millisecondsTimeout: 0))
                    {
                        Logger.Trace(message: "Single Instance Wait Mutex available");

                        return mutex;
                    }

                    // We have to use Wait as WaitOneAsync will throw if cancellation is requested
                    var idx = WaitHandle.WaitAny(waitHandles: new WaitHandle[] { cancellation, timeout, mutex });

                    // WaitAny returns the lowest index among the signalled handles. Cancellation
                    // therefore wins over timeout, and timeout wins over a mutex that becomes free
                    // at the same moment.
                    switch (idx)
                    {
                        case 0: // first handle  -> user cancel
                            Logger.Trace(message: "Single Instance Wait Mutex cancellation");

                            throw new OperationCanceledException(cancellationToken);

                        case 1: // second handle -> timeout
                            Logger.Trace(message: "Single Instance Wait Mutex timeout");

                            throw new TimeoutException();

                        default: // third handle -> mutex
                            Logger.Trace(message: "Single Instance Wait Mutex available");

                            return mutex;
                    }
                }
                catch (AbandonedMutexException)
                {
                    Logger.Trace(message: "Single Instance Mutex Abandoned");

                    // The previous owner exited without releasing the mutex; the loop pauses 100
                    // ms and opens it again.
                    Thread.Sleep(millisecondsTimeout: 100);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex: ex, message: "Single Instance Mutex Error");

                    mutex.Dispose();
                    mutex = null!;

                    throw;
                }
            }
            catch (UnauthorizedAccessException)
            {
                // Opening a mutex created with tighter rights, or before its ACL was set, can be
                // refused; the loop waits and retries until cancelled or the duration runs out.
                Logger.Trace(message: "Single Instance Mutex Unauthorized");

                // Access-denied retries stop once the duration has elapsed.
                if (source.IsCancellationRequested)
                {
                    throw new TimeoutException();
                }

                Thread.Sleep(millisecondsTimeout: 100);
            }
        }
    }

    #endregion
}
