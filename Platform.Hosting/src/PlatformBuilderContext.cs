/*
 * Wraps a host builder and its build context for service configuration code, passing property and
 * configuration reads straight through to them. The constructor reads the main assembly, arguments
 * and registration list once from the builder's properties, so those entries must already exist.
 */
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Platform.DependencyInjection;

namespace Platform.Hosting
{
    public class PlatformBuilderContext : IConfigureServicesContext
    {
        private readonly IHostBuilder HostBuilder;
        private readonly HostBuilderContext HostBuilderContext;

        public PlatformBuilderContext(IHostBuilder builder, HostBuilderContext context)
        {
            HostBuilder = builder;
            HostBuilderContext = context;

            // Registrations holds the same list object as the property entry, so later changes to
            // that list show through it.
            MainAssembly = (Assembly)Properties[nameof(MainAssembly)];
            Arguments = (string[])Properties[nameof(Arguments)];
            Registrations = (List<ServiceRegistrationDelegate>)Properties[nameof(Registrations)];
        }

        public IDictionary<object, object> Properties => HostBuilder.Properties;
        public IConfiguration Configuration => HostBuilderContext.Configuration;

        public Assembly MainAssembly { get; }
        public string[] Arguments { get; }
        public IList<ServiceRegistrationDelegate> Registrations { get; }

        /// <summary>
        /// Both methods forward to builder extension methods rather than changing this context's
        /// own values.
        /// </summary>
        public void SetDefaultSetting(string name, string value) => HostBuilder.SetDefaultSetting(name, value);
        public void UseRegistration(ServiceRegistrationDelegate registration) => HostBuilder.UseRegistration(registration);
    }
}
