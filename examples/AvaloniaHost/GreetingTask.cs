using Platform.Hosting;
using Platform.Logging;

namespace AvaloniaHost.Example;

/// <summary>
/// A background task of the host: the host starts it once and it logs that it ran.
/// </summary>
public class GreetingTask : BackgroundTask
{
    protected override Task OnRunAsync(CancellationToken cancellationToken)
    {
        Logger.Information("Background task ran");
        return Task.CompletedTask;
    }
}
