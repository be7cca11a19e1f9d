using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Platform.Modules.Implementation;

namespace Platform.Asp.Implementation
{
    /// <summary>
    /// Web implementation of interface <see cref="IModuleHost" />.
    /// </summary>
    public class WebModuleHost : ModuleHost
    {
        /// <summary>
        /// This stays null until an AddWebHost overload is called, and InitializeProvider expects
        /// it to be set.
        /// </summary>
        private Func<IConfiguration, IHostBuilder> _HostBuilder;


        /// <summary>
        /// Initializes a new instance with a name and arguments.
        /// </summary>
        public WebModuleHost(string name, params string[] args)
            : base(name, args)
        {
        }

        /// <summary>
        /// Gets the .NET Core generic host.
        /// </summary>
        public IHost Host { get; private set; }

        /// <summary>
        /// Sets the host builder callback.
        /// </summary>
        public void AddWebHost(IHostBuilder builder)
        {
            // The configuration argument is ignored, and every call returns this same builder
            // instance.
            _HostBuilder = c => builder;
        }

        /// <summary>
        /// Sets the host builder callback.
        /// </summary>
        public void AddWebHost(Func<IConfiguration, IHostBuilder> callback)
        {
            // This replaces any builder set earlier, so only the last AddWebHost call counts. The
            // callback runs once per provider initialization, with the host's Configuration.
            _HostBuilder = callback;
        }

        /// <summary>
        /// Initializes the core provider, to enable it's usage throughout the pipeline.
        /// </summary>
        protected override void InitializeProvider()
        {
            // Get the builder
            var builder = _HostBuilder?.Invoke(Configuration);

            // Apply configuration to builder
            builder?.ConfigureServices(s => {
                // Module services go into the builder's own service collection, so they are part
                // of Host.Services, which then becomes Provider. The web pipeline and the modules
                // therefore resolve from one container.
                BuildServices(s);
            });

            // Build host
            Host = builder.Build();

            // Apply host provider
            Provider = Host.Services;
        }

        /// <summary>
        /// Starts all possible background "tasks" that's exposed.
        /// </summary>
        /// <param name="cancellationToken">Propagates notification that operations should be canceled.</param>
        protected override IEnumerable<Task> StartBackgroundTasks(CancellationToken cancellationToken)
        {
            // Invoke base
            return base.StartBackgroundTasks(cancellationToken).Concat(new Task[] {
                // Start this host
                Host.RunAsync(cancellationToken)
            });
        }
    }
}
