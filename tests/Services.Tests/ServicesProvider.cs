using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Platform.Services;

namespace Services.Tests;

/// <summary>
/// The container as a back end builds it from Platform.Services' registrations.
/// </summary>
internal static class ServicesProvider
{
    public static ServiceProvider Create(Dictionary<string, string?>? settings = null)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(settings ?? new()).Build();
        var services = new ServiceCollection().AddLogging().AddSingleton<IConfiguration>(configuration);
        Module.ConfigureServices(services, configuration);
        return services.BuildServiceProvider();
    }
}
