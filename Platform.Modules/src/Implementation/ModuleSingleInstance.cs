/*
 * Keeps a single instance across the machine by holding a named Windows mutex on a dedicated
 * thread for as long as the module runs. StartAsync records the name, timeout and token, starts
 * the thread, and awaits a completion source. Run completes that source once Take has acquired the
 * mutex, or cancels or faults it when acquisition fails. The thread then blocks on the ProcessExit
 * event until StopAsync sets it, and then releases the mutex and exits. StopAsync has work to do
 * only after StartAsync has created the event and the thread.
 */
using Microsoft.Extensions.Logging;
using Platform.Logging;
using System;
using System.Reactive;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Modules.Implementation
{
    public class ModuleSingleInstance
    {
        private string Name;
        private TimeSpan Timeout;
        private CancellationToken CancellationToken;
        private Thread Thread;
        /// <summary>
        /// Manual-reset event the monitor thread waits on; setting it is the only way to make that
        /// thread release the mutex.
        /// </summary>
        private ManualResetEvent ProcessExit;
        private TaskCompletionSource<Unit> TcsStarted;
        private ILogger Logger;

        public ModuleSingleInstance(ILogger<ModuleSingleInstance> logger)
        {
            Logger = logger;
        }

        public async Task StartAsync(string name, TimeSpan timeout, CancellationToken cancellationToken)
        {
            Name = name;
            Timeout = timeout;
            CancellationToken = cancellationToken;
            // Continuations run asynchronously so the code awaiting StartAsync does not run inline
            // on the monitor thread when Run completes the source, which would delay that thread's
            // wait on ProcessExit.
            TcsStarted = new TaskCompletionSource<Unit>(TaskCreationOptions.RunContinuationsAsynchronously);
            ProcessExit = new ManualResetEvent(false);

            Thread = new Thread(Run);
            Thread.Name = "Single Instance Monitor";
            Thread.Start();

            await TcsStarted.Task;
        }

        /// <summary>
        /// Each step has its own catch, so a failure in one still lets the rest run. Clearing the
        /// fields at the end makes a second call do nothing.
        /// </summary>
        public async Task StopAsync()
        {
            try
            {
                if (ProcessExit != null)
                {
                    ProcessExit.Set();
                }
            }
            catch (Exception) { }

            try
            {
                if (Thread != null)
                {
                    // Joining on a pool thread keeps the caller from blocking; the thread gets up
                    // to 5 seconds to release the mutex before it is aborted.
                    await Task.Run(() => Thread.Join(5000));
                }
            }
            catch (Exception) { }

            try
            {
                if (Thread != null)
                {
                    Thread.Abort();
                }
            }
            catch (Exception) { }

            try
            {
                if (ProcessExit != null)
                {
                    ProcessExit.Dispose();
                }
            }
            catch (Exception) { }

            ProcessExit = null;
            Thread = null;
        }

        private void Run()
        {
            try
            {
                // Releasing and disposing the mutex at the end of the using block run on this
                // same owning thread.
                using (Mutex mutex = Take(Name, Timeout, CancellationToken))
                {
                    TcsStarted.SetResult(Unit.Default);
                    ProcessExit.WaitOne();
                    Logger.Trace("Release Single Instance Mutex");
                    mutex.ReleaseMutex();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation during the wait makes the awaited StartAsync end as cancelled; a
                // timeout or any other error faults it with that exception.
                TcsStarted.SetCanceled();
            }
            catch (Exception error)
            {
                TcsStarted.SetException(error);
            }
        }

        private Mutex Take(string name, TimeSpan duration, CancellationToken cancellationToken)
        {
            // tokenSource fires after duration and sets the timeout event, and the caller's token
            // sets the cancellation event. This turns both into wait handles that WaitAny can
            // watch alongside the mutex.
            using (CancellationTokenSource tokenSource = new CancellationTokenSource(duration))
            using (ManualResetEvent timeout = new ManualResetEvent(false))
            using (ManualResetEvent cancellation = new ManualResetEvent(false))
            using (cancellationToken.Register(() => cancellation.Set()))
            using (CancellationTokenRegistration tr = tokenSource.Token.Register(() => timeout.Set()))
            {
                while (true)
                {
                    // Checked on every pass so the retry paths below also stop when the caller
                    // cancels.
                    cancellationToken.ThrowIfCancellationRequested();
                    try
                    {
                        Logger.Trace("Create Single Instance Mutex");
                        // The Global\ prefix makes the mutex visible to processes in every
                        // session. It is created unowned, and ownership comes only from the wait
                        // below.
                        Mutex mutex = new Mutex(false, "Global\\" + name, out bool createdNew);
                        try
                        {
                            if (createdNew)
                            {
                                Logger.Trace("Set Single Instance Access Rights");
                                // Grant Everyone access to the mutex
                                MutexSecurity mutexSecurity = new MutexSecurity();
                                // Only the creator sets the ACL, granting the world SID full
                                // control so that processes under other accounts can also open and
                                // wait on the mutex.
                                mutexSecurity.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
                                mutex.SetAccessControl(mutexSecurity);
                            }
                            Logger.Trace("Wait for Single Instance Mutex");
                            // WaitAny returns the lowest index among the signalled handles, so
                            // cancellation wins over timeout and both win over an available mutex.
                            // Index 2 means this thread now owns the mutex.
                            int wait = WaitHandle.WaitAny(new WaitHandle[] { cancellation, timeout, mutex });
                            switch (wait)
                            {
                                case 0:
                                    Logger.Trace("Single Instance Wait Mutex cancellation");
                                    throw new OperationCanceledException(cancellationToken);
                                case 1:
                                    Logger.Trace("Single Instance Wait Mutex timeout");
                                    throw new TimeoutException();
                                case 2:
                                    Logger.Trace("Single Instance Wait Mutex available");
                                    return mutex;
                            }
                        }
                        catch (AbandonedMutexException)
                        {
                            // An abandoned mutex, left by an owner that ended without releasing
                            // it, is retried after 100 ms with a new mutex object.
                            Logger.Trace("Single Instance Mutex Abandoned");
                            Thread.Sleep(100);
                            continue;
                        }
                        catch (Exception error)
                        {
                            Logger.Error(error, "Single Instance Mutex Error");
                            mutex.Dispose();
                            mutex = null;
                            throw;
                        }
                    }
                    catch (UnauthorizedAccessException)
                    {
                        // An existing mutex that cannot be opened for lack of rights is retried
                        // every 100 ms until duration has elapsed, after which the failure becomes
                        // a TimeoutException.
                        Logger.Trace("Single Instance Mutex Unautherized");
                        if (tokenSource.IsCancellationRequested)
                        {
                            throw new TimeoutException();
                        }
                        Thread.Sleep(100);
                    }
                }
            }
        }
    }
}
