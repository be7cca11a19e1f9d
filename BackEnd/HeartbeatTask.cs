using Platform.Hosting;
using Platform.Logging;

namespace BackEnd;

/// <summary>
/// The program's background task: the host starts it once and it logs that it ran.
/// </summary>
public class HeartbeatTask : BackgroundTask
{
    protected override Task OnRunAsync(CancellationToken cancellationToken)
    {
        Logger.Information("Heartbeat task ran");
        return Task.CompletedTask;
    }
}
