/*
 * Binds the host's lifetime to a WPF Application's events. On Startup it starts the host, then
 * resolves TWindow from DI and shows it as the main window. On Exit it stops the host with a
 * 5-second limit and disposes it, then completes the returned task, so that task finishes only
 * after the application has exited. The handlers must be attached before the Application raises
 * Startup.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.Hosting.Configuration;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Platform.Hosting;

public static class WpfIHostExtensions
{
	public static Task<IHost> RunPlatformAsync<TWindow>(this IHost host, System.Windows.Application app, CancellationToken cancellationToken = default)
	where TWindow : System.Windows.Window
	{
		var tcs = new TaskCompletionSource<IHost>();

		app.Startup += new StartupEventHandler(async (object sender, StartupEventArgs args) =>
		{
			// Start the Host
			await host.StartAsync();

			// Start the wpf Main Window
			app.MainWindow = host.Services.GetRequiredService<TWindow>();
			app.MainWindow.Show();

			Console.WriteLine("Application Startup, Host Started");
		});

		app.Exit += new System.Windows.ExitEventHandler((object sender, ExitEventArgs args) =>
		{
			// Stopping runs on a pool thread, so the Exit handler returns at once instead of
			// blocking the UI thread.
			_ = Task.Run(async () =>
			{
				try
				{
					// Initiate a Stop
					await host.StopAsync(TimeSpan.FromSeconds(5));

					// Dispose the Host
					host.Dispose();

					Console.WriteLine("Application Exit, Host Stopped");

					tcs.SetResult(host);
				}
				catch (Exception ex)
				{
					// A failure while stopping or disposing faults the returned task instead of
					// being lost.
					tcs.TrySetException(ex);
				}
			});
		});

		return tcs.Task;
	}
}
