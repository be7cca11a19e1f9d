using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.Logging;

namespace Platform.Hosting;

public static class WebApplicationExtensions
{
    public static async Task RunPlatformAsync(this WebApplication host, CancellationToken cancellationToken)
    {
        ILogger? logger = host.Services.GetService<ILoggerFactory>()?.CreateLogger("Program");
        logger?.Debug("Host run application");
        // Handlers, exit and flusher are resolved before running, so the finally block can use
        // them even after a failure.
        IEnumerable<IApplicationStartHandler> startHandlers = host.Services.GetServices<IApplicationStartHandler>();
        IEnumerable<IApplicationExitHandler> exitHandlers = host.Services.GetServices<IApplicationExitHandler>();
        IHostExit? exit = host.Services.GetService<IHostExit>();
        ILoggerFlush? flusher = host.Services.GetService<ILoggerFlush>();
        try
        {
            // The host runs only when the start handlers report success.
            if (await host.ExecuteApplicationStartHandlersAsync(startHandlers, cancellationToken))
            {
                // Initializers (the host summary among them) run before the host starts, as on the IHost path.
                await host.Services.RunInitializersAsync(cancellationToken);
                await host.RunAsync(cancellationToken);
            }
        }
        catch (Exception exception)
        {
            // A failure is reported as exit code -2 when IHostExit is registered. It is not
            // rethrown.
            exit?.Fail(ExitCodes.UnhandledException, exception);
        }
        finally
        {
            // The delays give pending log writes time before and after the flush; a cancelled token
            // ends them early without throwing. Exit handlers always run last.
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            if (flusher is not null)
            {
                await flusher.FlushAsync(cancellationToken);
            }
            await Task.Delay(TimeSpan.FromSeconds(5), cancellationToken).ConfigureAwait(ConfigureAwaitOptions.SuppressThrowing);
            await host.ExecuteApplicationExitHandlersAsync(exitHandlers, cancellationToken);
        }
    }
}
