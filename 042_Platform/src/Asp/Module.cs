using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Asp.Options;
using Platform.Asp.RequestLogger;
using Platform.DependencyInjection;
using Platform.Services;

namespace Platform.Asp;

[GenerateRegistrations(false)]
public static class Module
{
    public static IServiceCollection ConfigureServices(this IServiceCollection services, IConfiguration? configuration = null)
    {
        services.AddSingleton<IIdentityPasswordGenerator, IdentityPasswordGenerator>();
        
        // Binds API logging options from the "Logging:Api" section.
        services.Configure<LoggingApiOptions>(configuration.GetPath("Logging:Api"));
        // This path starts with a colon, unlike the one above.
        services.Configure<RequestLoggerOptions>(configuration.GetPath(":Logging:Options"));

        return services;
    }
}
