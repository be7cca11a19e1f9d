/*
 * Starts every registered IHostedService, awaits the WebAssembly host's RunAsync, then stops those
 * services in the same order. Each start must finish before the next begins.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace Platform.Hosting;

public static class BlazorWebAssemblyHostExtensions {
    public static async Task RunPlatformAsync(this WebAssemblyHost host) {
        var hostedServices = host.Services.GetServices<IHostedService>();
        foreach (var hostedService in hostedServices) {
            await hostedService.StartAsync(default);
        }
        await host.RunAsync();
        foreach (var hostedService in hostedServices) {
            await hostedService.StopAsync(default);
        }
    }
}
