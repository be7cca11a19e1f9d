using Microsoft.Extensions.DependencyInjection;
using Platform;
using Platform.Services;

namespace Microsoft.Extensions.DependencyInjection;

public static class IServiceCollectionExtensions
{
    /// <summary>
    /// Adds managed type mapping services to the current service collection.
    /// </summary>
    public static IServiceCollection AddTypeMapper(this IServiceCollection services)
    {
        // Registers another ITypeMapper descriptor every time it is called; the last registration
        // wins for single resolution.
        services.AddSingleton<ITypeMapper, TypeMapper>();
        return services;
    }
}
