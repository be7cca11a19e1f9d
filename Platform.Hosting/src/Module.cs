using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Platform.DependencyInjection;
using Platform.Hosting.Tasks;

namespace Platform.Hosting
{
    [GenerateRegistrations(false)]
    public static partial class Module
    {
        // ConfigureServices is generated from the attributes: HostingApplicationStartHandler as
        // IApplicationStartHandler, and one BackgroundTaskRunner singleton also resolved as
        // IBackgroundTaskRunner and IBackgroundTask.
    }
}
