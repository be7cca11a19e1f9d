/*
 * Adds an optional single-instance lock to the host background task. At start it takes a
 * machine-wide named mutex on a dedicated thread, before the base task starts. At stop it releases
 * the lock after the base task has stopped. StartAsync awaits a TaskCompletionSource that the
 * monitor thread completes once the mutex is held, the wait is cancelled, or acquisition fails, so
 * host startup waits for that outcome. A Mutex belongs to the thread that acquired it, so that one
 * thread both takes it and later releases it, after parking on an event until stop is requested.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using System;
using System.IO;
using System.IO.Pipes;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting;

[GenerateService<IConfiguration>]
public partial class WpfHostBackgroundTask : HostBackgroundTask
{
	/// <summary>
	/// Any failure to take the lock is logged and rethrown, so the host start fails and the base
	/// task never starts.
	/// </summary>
	public override async Task StartAsync(CancellationToken cancellationToken)
	{
		try
		{
			Logger.Debug("Host background service Start requested");
			await StartSingleInstanceAsync(cancellationToken);
			await base.StartAsync(cancellationToken);
		}
		catch (Exception e)
		{
			Logger.Error(e, "Host background service Start Failed");
			throw;
		}
	}

	/// <summary>
	/// The base task stops first, so the instance lock stays held until that work has ended.
	/// </summary>
	public override async Task StopAsync(CancellationToken cancellationToken)
	{
		await base.StopAsync(cancellationToken);
		Logger.Debug("Host background service request stop single instance");
		await StopSingleInstanceAsync();
	}

	/// <summary>
	/// These three fields are shared between the host's start/stop calls and the monitor thread.
	/// </summary>
	private Thread? Thread = null;
	private CancellationTokenSource? MutexCancellationTokenSource = null;
	private TaskCompletionSource? MutexTaskCompletionSource = null;

	private async Task StartSingleInstanceAsync(CancellationToken cancellationToken)
	{
		// A missing, empty or "no" value disables the lock. "true" means a zero wait. Any other
		// text goes to ToTimeSpan with a zero fallback.
		var singleInstance = Configuration.GetValue("App:SingleInstance", "No");
		if (String.IsNullOrEmpty(singleInstance) || singleInstance.IsLike("no"))
		{
			// No Single Instance Monitor
			return;
		}

		var name = Configuration.GetValue("App:ApplicationName", "SingleInstanceMonitor");
		// With a zero duration the timeout source in TakeSingleInstance is cancelled at once. A
		// second process that cannot take the mutex immediately therefore gets a TimeoutException,
		// and its host fails to start.
		var duration = singleInstance.IsLike("true") ? TimeSpan.FromSeconds(0) : singleInstance.ToTimeSpan(TimeSpan.FromSeconds(0));

		MutexCancellationTokenSource = new CancellationTokenSource();
		// RunContinuationsAsynchronously keeps the rest of host startup from running inline on the
		// monitor thread when that thread completes this source.
		MutexTaskCompletionSource = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

		// This registration is disposed when the method returns, so the start token can only
		// cancel the wait for acquisition. After that, only StopSingleInstanceAsync cancels.
		using var cancellationTokenRegistration = cancellationToken.Register(() =>
		{
			MutexCancellationTokenSource.Cancel();
		});

		Thread = new Thread(() => { RunSingleInstance(name, duration, MutexCancellationTokenSource.Token); });
		Thread.Name = "Single Instance Monitor";
		Thread.Start();

		await MutexTaskCompletionSource.Task;
	}

	/// <summary>
	/// Cancelling sets the monitor thread's waiter, so the thread releases the mutex and exits.
	/// Join blocks the caller for up to 20 seconds, and exceptions are swallowed so shutdown
	/// continues.
	/// </summary>
	private Task StopSingleInstanceAsync(CancellationToken cancellationToken = default)
	{
		try
		{
			MutexCancellationTokenSource?.Cancel();
			if (Thread is not null)
			{
				Thread.Join(20000);
			}
		}
		catch (Exception)
		{
		}
		return Task.CompletedTask;
	}

	/// <summary>
	/// Completes the start-up TaskCompletionSource as a result, a cancellation or an exception,
	/// whichever happens first.
	/// </summary>
	private void RunSingleInstance(string name, TimeSpan duration, CancellationToken cancellationToken)
	{
		try
		{
			Logger.Debug("Host Background Service Single Instance Started");

			using var waiter = new ManualResetEvent(false);
			// If the token is already cancelled, Register runs the callback at once, so the waiter
			// is set and a late stop still ends the wait.
			using var cancellationTokenRegistration = cancellationToken.Register(() =>
			{
				waiter.Set();
			});

			using (var mutex = this.TakeSingleInstance(name, duration, cancellationToken))
			{
				Logger.Debug("Host Background Service Single Instance Taken");
				MutexTaskCompletionSource?.TrySetResult();

				// Wait until nobody else needs access to the this instance object
				waiter.WaitOne();
				// Released on the thread that acquired it, as Mutex ownership requires.
				mutex.ReleaseMutex();
				Logger.Debug("Host Background Service Single Instance Released");
			}
		}
		catch (OperationCanceledException)
		{
			Logger.Debug("Host Background Service Single Instance Cancelled");
			MutexTaskCompletionSource?.TrySetCanceled();
		}
		catch (Exception e)
		{
			Logger.Warning(e, "Host Background Service Single Instance Failed");
			MutexTaskCompletionSource?.TrySetException(e);
		}
	}

	/// <summary>
	/// Bridges the cancellation token and the timeout into wait handles so that WaitAny can race
	/// them against the mutex. Returns an owned mutex or throws OperationCanceledException or
	/// TimeoutException.
	/// </summary>
	private Mutex TakeSingleInstance(string name, TimeSpan duration, CancellationToken cancellationToken)
	{
		using var timeoutCancellationTokenSource = new CancellationTokenSource(duration);
		using var timeout = new ManualResetEvent(false);
		using var cancellation = new ManualResetEvent(false);
		using var applicationStoppingTokenRegistration = cancellationToken.Register(() =>
		{
			cancellation.Set();
		});
		using var timeoutCancellationTokenRegistration = timeoutCancellationTokenSource.Token.Register(() => { timeout.Set(); });

		while (true)
		{
			cancellationToken.ThrowIfCancellationRequested();

			// always try to get the global mutex first. this ensures that
			// all processes (including the first) are subject to the ACL
			try
			{
				Logger.Trace("Create Single Instance Mutex");
				// The Global\ prefix makes the name visible across sessions. created tells whether
				// this call made the mutex.
				var mutex = new Mutex(false, @"Global\" + name, out var created);

				try
				{
					if (created)
					{
						Logger.Trace("Set Single Instance Access Rights");
						var security = new MutexSecurity();
						// Only the creator sets this rule, giving the world SID full control so
						// processes under other accounts can open the same mutex.
						security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow));
						mutex.SetAccessControl(security);
					}

					Logger.Trace("Wait for Single Instance Mutex");
					// A zero timeout only tests whether the mutex is free right now, without
					// blocking.
					if (mutex.WaitOne(TimeSpan.Zero))
					{
						Logger.Trace("Single Instance Wait Mutex available");
						return mutex;
					}
					// An immediately available mutex is taken first. Otherwise order sets priority:
					// cancellation beats timeout, timeout beats acquisition when several are signaled.
					var index = WaitHandle.WaitAny(new WaitHandle[] { cancellation, timeout, mutex });

					switch (index)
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
						default:
							continue;
					}
				}
				catch (AbandonedMutexException)
				{
					// Thrown when the previous owner ended without releasing. The loop pauses 100
					// ms and opens the mutex again.
					Logger.Trace("Single Instance Mutex Abandoned");
					Thread.Sleep(100);
					continue;
				}
				catch (Exception e)
				{
					// Any other error disposes this handle before propagating, so no open handle
					// leaks.
					Logger.Error(e, "Single Instance Mutex Error");
					mutex.Dispose();
					mutex = null;
					throw;
				}
			}
			catch (UnauthorizedAccessException)
			{
				// Opening an existing mutex whose ACL denies this account lands here. It retries
				// every 100 ms until the timeout source fires, and the loop head still checks
				// cancellation.
				Logger.Trace("Single Instance Mutex Unautherized");
				if (timeoutCancellationTokenSource.IsCancellationRequested)
				{
					throw new TimeoutException();
				}
				Thread.Sleep(100);
			}
		}
	}

}
