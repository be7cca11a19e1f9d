/*
 * Implements IConfigureServicesContext as a record whose constructor fixes the assembly,
 * configuration and arguments. Properties and Registrations start empty for each instance, and
 * UseRegistration appends callbacks in call order.
 */
using Microsoft.Extensions.Configuration;
using System.Reflection;

namespace Platform.DependencyInjection.Models;

public record ServiceCollectionRegistrationContext(Assembly MainAssembly, IConfiguration Configuration, string[] Arguments) : IConfigureServicesContext
{
	readonly IDictionary<object, object> _properties = new Dictionary<object, object>();

	public IDictionary<object, object> Properties => _properties;
	public IList<ServiceRegistrationDelegate> Registrations { get; } = new List<ServiceRegistrationDelegate>();

	public void UseRegistration(ServiceRegistrationDelegate registration)
	{
		Registrations.Add(registration);
	}

	public void SetDefaultSetting(string name, string value)
	{
	}

}
