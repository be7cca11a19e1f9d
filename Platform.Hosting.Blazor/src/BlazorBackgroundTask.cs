using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Hosting
{
	/// <summary>
	/// Background task that manages initializing and monitoring background service clients.
	/// </summary>
	public class BlazorBackgroundTask : IHostedService
	{
		/// <summary>
		/// Service provider.
		/// </summary>
		private readonly System.IServiceProvider ServiceProvider;
		private readonly IHostExit HostExit;
		private readonly ILogger Logger;
		private CancellationTokenSource CancellationTokenSource;

		/// <summary>
		/// Task that is started by Start and stopped by Stop.
		/// Another task is created from within by Task.Run so StartAsync returns immediately.
		/// </summary>
		private Task MainTask;

#pragma warning disable SA1313 // Parameter names should begin with lower-case letter
		/// <summary>
		/// Constructor to initialize the hosted service.
		/// </summary>
		/// <param name="serviceProvider">Service provider used to resolve the background tasks.</param>
		/// <param name="hostExit">Handles exiting the service.</param>
		/// <param name="logger">The logger to use.</param>
		public BlazorBackgroundTask(System.IServiceProvider serviceProvider,
			IHostExit hostExit,
			ILogger<BlazorBackgroundTask> logger)
#pragma warning restore SA1313 // Parameter names should begin with lower-case letter
		{
			ServiceProvider = serviceProvider;
			this.HostExit = hostExit;
			Logger = logger;
		}

		/// <summary>
		/// Called when the service is starting.
		/// Creates a separate Task and immediately returns.
		/// This allows the host to wait for all services to start.
		/// </summary>
		/// <param name="cancellationToken">Stopping token.</param>
		/// <returns>Status.</returns>
		public virtual async Task StartAsync(CancellationToken cancellationToken)
		{
			try
			{
				CancellationTokenSource = new CancellationTokenSource();
				// Task.Run lets StartAsync return at once instead of waiting for the background
				// tasks to finish.
				MainTask = Task.Run(() => ExecuteAsync(CancellationTokenSource.Token));
			}
			catch (Exception exception)
			{
				Logger.Error(exception, "Host background service Start Failed");
				throw;
			}
		}

		/// <summary>
		/// Called when system is shutting down.
		/// </summary>
		/// <param name="cancellationToken">Stopping token.</param>
		public virtual async Task StopAsync(CancellationToken cancellationToken)
		{
			try
			{
				if (MainTask == null)
				{
					Logger.Debug("Host background service Stop requested while not started");
					return;
				}

				Logger.Debug("Host background service Stop requested");
				// Cancelling ends the infinite delay in ExecuteAsync, so awaiting MainTask below
				// can complete.
				CancellationTokenSource?.Cancel();
				Logger.Debug("Host background service Waiting for all tasks to complete");
				await MainTask;
			}
			catch (Exception exception)
			{
				Logger.Error(exception, "Host background service Stop Failed");
				throw;
			}
			finally
			{
				// Disposing runs even when the wait above throws, so the source is never left
				// undisposed after a stop.
				CancellationTokenSource?.Dispose();
			}
		}

		/// <summary>
		/// Start the lifetime of the host.
		/// </summary>
		/// <param name="cancellationToken">Stopping token.</param>
		/// <returns>Task representing the lifetime of the host.</returns>
		protected async Task ExecuteAsync(CancellationToken cancellationToken)
		{
			try
			{
				Logger.Debug("Host background service run Tasks");
				await RunBackgroundTasksAsync(cancellationToken);
				Logger.Debug("Host background service finished");

				// Keeps MainTask alive until StopAsync cancels; this cancellation is caught below
				// and counts as a normal stop.
				await Task.Delay(Timeout.InfiniteTimeSpan, cancellationToken);
			}
			catch (OperationCanceledException)
			{
				// Cancellation is the expected way to stop, so it is logged and not rethrown to
				// StopAsync.
				Logger.Debug("Host background service stopped");
			}
			catch (Exception exception)
			{
				Logger.Warning(exception, "Host background service failed");
				throw;
			}
		}

		/// <summary>
		/// Run the asynchronous background tasks registered in IServicesCollection.
		/// </summary>
		/// <param name="cancellationToken">Stopping token.</param>
		/// <returns>Task representing the completion of all background tasks.</returns>
		private async Task RunBackgroundTasksAsync(CancellationToken cancellationToken)
		{
			// WhenAll waits for every task before surfacing a failure, so one failing task does
			// not stop the others. With no auto-start tasks it completes at once.
			await Task.WhenAll(
				ServiceProvider.GetServices<IBackgroundTask>()
					.Where(s => s.AutoStart)
					.ToList()
					.Select(t => Task.Run(() => t.RunAsync(cancellationToken))).ToList());
		}
	}
}
