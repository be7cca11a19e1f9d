using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.Hosting.Wpf
{
    [GenerateRegistrations(false)]
    public static class Module { public static void ConfigureServices(IServiceCollection services, IConfiguration configuration = null) { } }
}
