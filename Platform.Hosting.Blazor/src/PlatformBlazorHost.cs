/*
 * Wraps a built WebAssemblyHost so it fits the generic IHost start, stop and wait pattern.
 * StartAsync starts the hosted services, then launches RunAsync as a background task. StopAsync
 * stops the same services and surfaces that task's outcome if it has ended. WaitForShutdownAsync
 * waits on the same task. RunPlatformAsync instead runs the host inline and flushes logs when it
 * finishes.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components.WebAssembly.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Hosting;

internal class PlatformBlazorHost : IBlazorHost {
    private IHostedService[] HostedServices;
    private Task MainTask;

    public PlatformBlazorHost(WebAssemblyHost host, IConfiguration configuration) {
        WebAssemblyHost = host;
        Services = host.Services;
        Configuration = configuration;
        // The host's private configuration field is replaced, so the WebAssembly host and this
        // wrapper share the same IConfiguration.
        host.GetType().GetField("_configuration", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(host, configuration);
    }

    public WebAssemblyHost WebAssemblyHost { get; }

    public IServiceProvider Services { get; }

    public IConfiguration Configuration { get; }

    public async Task StartAsync(System.Threading.CancellationToken cancellationToken = new()) {
        // The services are copied into an array once, so StopAsync stops exactly the instances
        // that were started.
        HostedServices = Services.GetServices<IHostedService>().ToArray();
        foreach (var hostedService in HostedServices) {
            await hostedService.StartAsync(default);
        }
        // RunAsync is not awaited here; WaitForShutdownAsync waits on this task instead, and
        // StopAsync observes it once it has completed.
        MainTask = Task.Run(() => WebAssemblyHost.RunAsync());
    }

    public async Task StopAsync(System.Threading.CancellationToken cancellationToken = new()) {
        if (HostedServices != null) {
            foreach (var hostedService in HostedServices) {
                await hostedService.StopAsync(default);
            }
        }
        // MainTask is awaited only after it has finished, so stopping never blocks on a running
        // app. A fault in the finished task is still rethrown here.
        if (MainTask != null && MainTask.IsCompleted) {
            await MainTask;
        }
    }

    public async Task RunPlatformAsync(System.Threading.CancellationToken cancellationToken = new()) {
        // Resolved by the ILoggerFactory interface; logging is skipped when none is registered.
        var logger = Services.GetService<ILoggerFactory>()?.CreateLogger("Program");
        var flusher = Services.GetService<ILoggerFlush>();
        try {
            logger?.Debug("Host run start handlers");
            await this.StartPlatformAsync(cancellationToken);
            logger?.Debug("Host run application");
            await WebAssemblyHost.RunAsync();
        } catch (System.Exception error) {
            // Failures are logged and rethrown, so the caller learns that the application failed.
            logger?.Warning(error, "Host fail application");
            throw;
        } finally {
            if (flusher != null) {
                await flusher.FlushAsync(cancellationToken);
            }
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken);
        }
    }

    public async Task WaitForShutdownAsync(System.Threading.CancellationToken token = default) {
        // If StartAsync has not been called, there is nothing to wait for and the method returns
        // at once.
        if (MainTask == null) return;
        await MainTask.ConfigureAwait(continueOnCapturedContext: false);
    }

    public void Dispose() {
    }
}
