/*
 * Records [Resolve] attributes in ServiceResolver's static map instead of the collection, which is
 * returned unchanged. Each concrete class is paired with every Resolve attribute it carries, so
 * one class can be listed under several service types.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Platform.DependencyInjection;

public static class ServiceResolveRegistration
{
	public static IServiceCollection ResolveServicesInAssembly(
		IServiceCollection collection,
		IConfigureServicesContext context,
		Assembly assembly)
	{
		return collection.ResolveServicesInAssembly(assembly);
	}

	public static IServiceCollection ResolveServicesInAssembly(this IServiceCollection collection, Type type)
	{
		return collection.ResolveServicesInAssembly(type.Assembly);
	}

	public static IServiceCollection ResolveServicesInAssembly(this IServiceCollection collection, Assembly assembly = null)
	{
		assembly ??= Assembly.GetCallingAssembly();

		var services = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass);
		foreach (var implementationType in services)
		{
			foreach (var resolveAttribute in implementationType.GetCustomAttributes<ResolveAttribute>(true))
			{
				// An attribute with no Type lists the class under itself.
				var serviceType = resolveAttribute.Type ?? implementationType;
				Services.ServiceResolver.AddService(serviceType, implementationType);
			}
		}

		return collection;
	}
}
