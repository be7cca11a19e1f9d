/*
 * Gives typed views over a property dictionary passed in at construction, with nothing copied.
 * Each typed property reads its entry again on every access.
 */
using System.Collections.Generic;
using System.Reflection;
using Platform.DependencyInjection;
using Platform.Hosting.Configuration;

namespace Platform.Hosting
{
    internal class HostData : IHostData
    {
        public HostData(IDictionary<object, object> properties) => Properties = properties;

        public IDictionary<object, object> Properties { get; }
        /// <summary>
        /// Each getter uses its own member name as the key and casts what is stored there. The
        /// entry must exist under that exact name and hold that type.
        /// </summary>
        public Assembly MainAssembly => (Assembly)Properties[nameof(MainAssembly)];
        public string[] Arguments => (string[])Properties[nameof(Arguments)];
        public DefaultSettingsConfigurationSource DefaultSettings => (DefaultSettingsConfigurationSource)Properties[nameof(DefaultSettings)];
        public List<ServiceRegistrationDelegate> Registrations => (List<ServiceRegistrationDelegate>)Properties[nameof(Registrations)];
        public List<string> Assemblies => (List<string>)Properties[nameof(Assemblies)];
    }
}
