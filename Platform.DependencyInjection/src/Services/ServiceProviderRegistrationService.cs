/*
 * Fills static IServiceProvider properties in one assembly that carry the initialization or
 * application attribute, so static code can read the provider. ShouldAddAssembly reports whether
 * an assembly has any such property. Each setter searches the assembly's types again on every call
 * and assigns the provider to each matching property.
 */
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Platform.DependencyInjection.Services;

record ServiceProviderRegistrationService(Assembly Assembly) : IServiceProviderRegistrationService
{
	internal static bool ShouldAddAssembly(Assembly assembly)
	{
		return assembly.GetTypes()
										.SelectMany(type => type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
										.Any(p => p.PropertyType == typeof(IServiceProvider)
																&& (p.GetCustomAttribute<InitializationServiceProviderAttribute>() != null
																||  p.GetCustomAttribute<ApplicationServiceProviderAttribute>() != null));
	}

	public void SetInitializationServiceProvider(IServiceProvider provider)
	{
		foreach (var p in Assembly.GetTypes()
														.SelectMany(type => type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
														.Where(p => p.PropertyType == typeof(IServiceProvider)
																				&& p.GetCustomAttribute<InitializationServiceProviderAttribute>() != null))
		{
			// The null target works because only static properties are selected; a marked property
			// without a setter makes SetValue throw.
			p.SetValue(null, provider);
		}
	}

	public void SetApplicationServiceProvider(IServiceProvider provider)
	{
		foreach (var p in Assembly.GetTypes()
														.SelectMany(type => type.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
														.Where(p => p.PropertyType == typeof(IServiceProvider)
																				&& p.GetCustomAttribute<ApplicationServiceProviderAttribute>() != null))
		{
			p.SetValue(null, provider);
		}
	}
}
