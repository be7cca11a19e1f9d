/*
 * Base for modules that register themselves and the services of their own assembly into a host's
 * service collection. Initialize sets Host, Logger and Configuration, so it must run before a
 * subclass's start or stop logic uses them, and overrides need to call the base. Configuration is
 * the host section named after Name, and it is also what options found in the module's assembly
 * are bound from.
 */
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Modules.Abstract;

namespace Platform.Modules.Implementation
{
    public abstract class ModuleBase : IModule
    {
        protected IModuleHost Host;

        protected ILogger Logger;

        public abstract string Name { get; }

        public IConfigurationSection Configuration { get; private set; }

        public virtual void Initialize(IModuleHost host, IServiceCollection servicesBuilder)
        {
            this.Host = host;
            // Builds a separate provider from the registrations made so far just to resolve a
            // logger, whose category is the reflection Module type.
            this.Logger = servicesBuilder.BuildServiceProvider().GetService<ILogger<System.Reflection.Module>>();
            this.Configuration = this.Host.Configuration.GetSection(this.Name);

            servicesBuilder.AddSingleton<IModule>(this);

            // GetType() gives the concrete subclass, so its assembly is scanned rather than this
            // base's.
            var assembly = GetType().Assembly;

            servicesBuilder.AddServicesInAssembly(assembly);
            servicesBuilder.ConfigureOptionsInAssembly(Configuration, assembly);
        }

        public virtual Task StartAsync()
        {
            return Task.CompletedTask;
        }

        public virtual Task StopAsync()
        {
            return Task.CompletedTask;
        }
    }
}
