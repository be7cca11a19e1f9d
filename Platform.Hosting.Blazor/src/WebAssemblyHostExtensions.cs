/*
 * Runs a WebAssembly host after starting each registered hosted service in turn. Once RunAsync
 * completes, it stops them in the same order, all with default cancellation tokens.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
// ReSharper disable UnusedMember.Global
#pragma warning disable 1591

// ReSharper disable once CheckNamespace
namespace Platform.Hosting
{
	public static class WebAssemblyHostExtensions
	{
		public static async Task RunPlatformAsync(this WebAssemblyHost host)
		{
			var hostedServices = host.Services.GetServices<IHostedService>();
			foreach (var hostedService in hostedServices)
				await hostedService.StartAsync(default);
			await host.RunAsync();
			foreach (var hostedService in hostedServices)
				await hostedService.StopAsync(default);
		}
	}
}
