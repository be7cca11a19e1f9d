/*
 * Wraps the host's background task and adds debug logging around start and stop. A failed start is
 * logged together with its exception and then rethrown, so the host still sees the failure. Stop
 * is logged only after the base stop has completed. MyLogger is the private member generated from
 * the first attribute.
 */
namespace Platform.Hosting;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Threading;

using DependencyInjection;
using global::Platform.Logging;

/// <summary>
/// The attributes name a logger and a configuration member, which the generator writes, resolved
/// lazily from the global service provider.
/// </summary>
[GenerateService<ILogger>(PropertyAccessibility.Private, "MyLogger", false)]
[GenerateService<IConfiguration>(PropertyAccessibility.Private, null, false)]
public partial class AvaloniaHostBackgroundTask : HostBackgroundTask
{
    public override async Task StartAsync(CancellationToken cancellationToken)
    {
        try
        {
            MyLogger.Debug("Host background service Start requested");
            await base.StartAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            MyLogger.Error(ex, "Host background service Start Failed");
            // A bare throw keeps the original stack trace, and the host still receives the failure
            // after it has been logged.
            throw;
        }
    }

    public override async Task StopAsync(CancellationToken cancellationToken)
    {
        await base.StopAsync(cancellationToken);
        MyLogger.Debug("Host background service request stop single instance");
    }

}
