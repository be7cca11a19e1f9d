using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Configuration;
using Platform.DependencyInjection;

namespace Platform.Metadata;

/// <summary>
/// Registration code is generated from this attribute, and no hosted services are added.
/// </summary>
[GenerateRegistrations(false)]
public static class Module
{
    /// <summary>
    ///     Configures the services necessary for the metadata services.
    /// </summary>
    /// <param name="services">the service collection to which the services will be added.</param>
    /// <param name="configuration">the configuration that applies to the given services.</param>
    public static void ConfigureServices( IServiceCollection services, IConfiguration? configuration =null)
    {
    }
}
