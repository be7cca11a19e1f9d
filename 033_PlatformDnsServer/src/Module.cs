using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Dns.Server.Options;
using Platform.DependencyInjection;

namespace Platform.Dns.Server;

[GenerateRegistrations(false)]
public static class Module
{
    /// <summary>
    /// Callers must pass a configuration despite the null default; the options are bound to the
    /// "dns:server" section.
    /// </summary>
    public static void ConfigureServices(IServiceCollection services, IConfiguration? configuration = null) => services.Configure<DnsServerOptions>(configuration!.GetPath("dns:server"));
}
