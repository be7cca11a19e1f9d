/*
 * Registered as a singleton, it resolves data service contexts by type from the injected service
 * provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Platform.DependencyInjection;

namespace Platform.OpenData;

[Singleton<IHttpDataServiceFactory>]
internal class HttpDataServiceFactory : IHttpDataServiceFactory
{
    private readonly IServiceProvider ServiceProvider;

    public HttpDataServiceFactory(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    public TService GetDataService<TService>() where TService : HttpDataServiceContext
    {
        // Returns null when TService is not registered, because GetService does not throw.
        return ServiceProvider.GetService<TService>();
    }
}
