/*
 * Keeps a static map from service type to implementation types, filled through AddService, and
 * builds instances of those types with the injected provider. The Singleton attribute lets
 * AddService in ServiceRegistration register this class as IServiceResolver.
 */
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Generic;

namespace Platform.DependencyInjection.Services;

[Singleton(typeof(IServiceResolver))]
public class ServiceResolver : IServiceResolver
{
	readonly IServiceProvider ServiceProvider;
	private static readonly Dictionary<Type, List<Type>> Services = new Dictionary<Type, List<Type>>();

	public static void AddService(Type serviceType, Type implementationType)
	{
		lock (Services)
		{
			if (!Services.TryGetValue(serviceType, out var types))
			{
				Services[serviceType] = types = new List<Type>();
			}
			// Duplicates are kept, so adding the same pair twice makes CreateInstances build two
			// instances.
			types.Add(implementationType);
		}
	}

	public static void Add<TService, TImplementation>()
	{
		AddService(typeof(TService), typeof(TImplementation));
	}

	public ServiceResolver(IServiceProvider serviceProvider)
	{
		ServiceProvider = serviceProvider;
	}

	public IEnumerable<Type> ResolveImplementationTypes(Type serviceType)
	{
		return
			Services.TryGetValue(serviceType, out var types)
				? types
				: Enumerable.Empty<Type>();
	}

	public IEnumerable<TService> CreateInstances<TService>(params object[] parameters)
	{
		foreach (var type in ResolveImplementationTypes(typeof(TService)))
		{
			// Instances are built lazily, one per implementation, each time the sequence is
			// enumerated. ActivatorUtilities fills constructor arguments from the given parameters
			// by type and takes the rest from the provider. The cast throws if a type does not
			// implement TService.
			yield return (TService)ActivatorUtilities
				.CreateInstance(ServiceProvider, type, parameters);
		}
	}

	public System.Collections.IEnumerable CreateInstances(Type serviceType, params object[] parameters)
	{
		foreach (var type in ResolveImplementationTypes(serviceType))
		{
			yield return ActivatorUtilities
				.CreateInstance(ServiceProvider, type, parameters);
		}
	}

}
