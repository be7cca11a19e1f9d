/*
 * Registers ServiceFactory<TService> as the singleton IServiceFactory<TService>, so consumers can
 * resolve one or all TService registrations on demand.
 */
namespace Platform.Extensions
{
    using Platform.Services;
    using Microsoft.Extensions.DependencyInjection;

    public static class ServiceBuilderExtensions
    {
        public static IServiceCollection AddFactory<TService>(this IServiceCollection serviceBuilder)
        {
            return serviceBuilder.AddSingleton<IServiceFactory<TService>, ServiceFactory<TService>>();
        }
    }
}
