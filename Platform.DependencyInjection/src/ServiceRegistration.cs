/*
 * Registers classes with an IServiceCollection according to their attributes.
 * AddServicesInAssembly scans an assembly's concrete classes in four passes, one per attribute
 * kind, and hands each match to AddService. AddService works out the lifetime and service type,
 * adds the registration, and then adds an entry for each ServiceAlias attribute.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;
namespace Platform.DependencyInjection;

public static class ServiceRegistration
{

	/// <summary>
	/// Adds Service and Scoped Types to the Container
	/// </summary>

	public static IServiceCollection AddServicesInAssembly(
		IServiceCollection collection,
		IConfigureServicesContext context,
		Assembly assembly)
	{
		return collection.AddServicesInAssembly(assembly);
	}

	public static IServiceCollection AddServicesInAssembly(this IServiceCollection collection, Type type)
	{
		return collection.AddServicesInAssembly(type.Assembly);
	}

	public static IServiceCollection AddServicesInAssembly(this IServiceCollection collection, Assembly assembly = null)
	{
		// A null assembly falls back to the assembly of the calling method; the Type overload
		// always passes a real assembly.
		assembly ??= Assembly.GetCallingAssembly();
		var services = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.GetCustomAttribute<ServiceRegistrationAttribute>(true) != null);

		foreach (var type in services)
		{
			collection.AddService(type);
		}

		var scoped = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.GetCustomAttribute<ScopedAttribute>(true) != null);

		foreach (var type in scoped)
		{
			collection.AddService(type);
		}

		var transient = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.GetCustomAttribute<TransientAttribute>(true) != null);

		foreach (var type in transient)
		{
			collection.AddService(type);
		}

		var singleton = assembly.GetTypes().Where(t => !t.IsAbstract && t.IsClass && t.GetCustomAttribute<SingletonAttribute>(true) != null);

		foreach (var type in singleton)
		{
			collection.AddService(type);
		}

		return collection;
	}

	public static void AddService(this IServiceCollection collection, Type type)
	{
		// Lifetime defaults to Singleton when no ServiceLifetime attribute is present. The three
		// checks below run in this order, and each attribute found overwrites both the lifetime
		// and the service type. A class with [Transient] and [Singleton] therefore ends up
		// Singleton with the Singleton attribute's ServiceType, even when that is null.
		var serviceLifetime = type.GetCustomAttribute<ServiceLifetimeAttribute>(true)?.ServiceLifetime ?? ServiceLifetime.Singleton;
		var serviceType = type.GetCustomAttribute<ServiceRegistrationAttribute>(true)?.ServiceType;

		var transientAttribute = type.GetCustomAttribute<TransientAttribute>(true);
		if (transientAttribute is not null)
		{
			// SkipRegistration on any lifetime attribute that is present returns before anything
			// is added, aliases included.
			if (transientAttribute.SkipRegistration)
			{
				return;
			}
			serviceLifetime = ServiceLifetime.Transient;
			serviceType = transientAttribute.ServiceType;
		}

		var scopedAttribute = type.GetCustomAttribute<ScopedAttribute>(true);
		if (scopedAttribute is not null)
		{
			if (scopedAttribute.SkipRegistration)
			{
				return;
			}

			serviceLifetime = ServiceLifetime.Scoped;
			serviceType = scopedAttribute.ServiceType;
		}

		var singletonAttribute = type.GetCustomAttribute<SingletonAttribute>(true);
		if (singletonAttribute is not null)
		{
			if (singletonAttribute.SkipRegistration)
			{
				return;
			}

			serviceLifetime = ServiceLifetime.Singleton;
			serviceType = singletonAttribute.ServiceType;
		}

		serviceType = GetServiceTypeForImplementation(serviceType, type);

		// With no service type, the class is registered as itself.
		if(serviceType == null)
		{
			collection.Add(serviceLifetime, type);
		}
		else
		{
			collection.Add(serviceLifetime, serviceType, type);
		}

		// Aliases target the registered service type, or the class itself when there was none.
		serviceType ??= type;

		var serviceAliases = type.GetCustomAttributes<ServiceAliasAttribute>(true);
		foreach (var alias in serviceAliases)
		{
			var serviceTypeAlias = GetServiceTypeForImplementation(alias.ServiceType, serviceType);
			collection.Resolve(serviceLifetime, serviceTypeAlias, serviceType);
		}
	}

	static Type GetServiceTypeForImplementation(Type serviceType, Type implementationType)
	{
		// Only an open generic service type paired with a closed implementation is rewritten. For
		// example, IRepo<> with class Foo : IRepo<Bar> becomes IRepo<Bar>. Only interfaces are
		// searched, so with no match the type comes back unchanged.
		if (serviceType?.IsGenericTypeDefinition == true && implementationType.IsGenericTypeDefinition == false)
		{
			if (implementationType.GetInterfaces()
					.FirstOrDefault(i => i.IsConstructedGenericType && i.GetGenericTypeDefinition() == serviceType) is { } resolvedInterface)
			{
				serviceType = resolvedInterface;
			}
		}
		return serviceType;
	}
}
