/*
 * Declares the contracts for attribute-driven service setup. An IConfigureServices implementation
 * receives a context and an IServiceCollection. The context carries the main assembly,
 * configuration, arguments, a shared property bag and a list of ServiceRegistrationDelegate
 * callbacks collected through UseRegistration. IServiceResolver lists and builds the
 * implementations recorded for a service type, and ITypeMapper maps names to types in both
 * directions.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using System.Reflection;

namespace Platform.DependencyInjection
{
	public interface IConfigureServices
	{
		void ConfigureServices(IConfigureServicesContext context, IServiceCollection services);
	}

	public interface IConfigureServicesContext
	{
		Assembly MainAssembly { get; }
		IConfiguration Configuration { get; }
		string[] Arguments { get; }
		IDictionary<object, object> Properties { get; }
		IList<ServiceRegistrationDelegate> Registrations { get; }
		void SetDefaultSetting(string name, string value);

		void UseRegistration(ServiceRegistrationDelegate registration);
	}

	public interface IServiceProviderRegistrationService
	{
		void SetInitializationServiceProvider(IServiceProvider provider);
		void SetApplicationServiceProvider(IServiceProvider provider);
	}

	public interface IServiceResolver
	{
		IEnumerable<Type> ResolveImplementationTypes(Type serviceType);
		IEnumerable<TService> CreateInstances<TService>(params object[] parameters);
		System.Collections.IEnumerable CreateInstances(Type type, params object[] parameters);
	}

	public interface ITypeMapper
	{
		Type this[string name] { get; }
		string this[Type type] { get; }
		TypeMapInfo[] GetTypeMapInfo();
		bool TryGetTypeMapInfo(Type type, out TypeMapInfo info);
		bool TryGetTypeMapInfo(string name, out TypeMapInfo info);
	}

	/// <summary>
	/// The three-argument AddServicesInAssembly, ResolveServicesInAssembly and
	/// AddTypeMapsInAssembly overloads match this shape, so they can be passed as registrations.
	/// </summary>
	public delegate IServiceCollection ServiceRegistrationDelegate(
										IServiceCollection services,
										IConfigureServicesContext context,
										Assembly assembly);
}
