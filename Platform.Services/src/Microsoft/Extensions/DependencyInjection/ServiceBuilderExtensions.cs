/*
 * Registers a singleton IServiceFactory<TService> backed by ServiceFactory<TService>, letting
 * consumers resolve one or all TService implementations on demand.
 */
using Microsoft.Extensions.DependencyInjection;
using Platform.Services;

namespace Microsoft.Extensions.DependencyInjection
{ 
	public static class ServiceBuilderExtensions
	{
		public static IServiceCollection AddFactory<TService>(this IServiceCollection serviceBuilder)
		{
			return serviceBuilder.AddSingleton<IServiceFactory<TService>, ServiceFactory<TService>>();
		}
	}
}
