/*
 * Defines host data as a raw property dictionary plus typed access to the main assembly,
 * arguments, default settings, registrations and an assembly list.
 */
using System.Collections.Generic;
using System.Reflection;
using Platform.DependencyInjection;
using Platform.Hosting.Configuration;

namespace Platform.Hosting
{
    public interface IHostData
    {
        IDictionary<object, object> Properties { get; }
        Assembly MainAssembly { get; }
        string[] Arguments { get; }
        DefaultSettingsConfigurationSource DefaultSettings { get; }
        List<ServiceRegistrationDelegate> Registrations { get; }
        List<string> Assemblies { get; }
    }
}
