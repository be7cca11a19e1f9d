/*
 * Abstract base for initializers that HostBackgroundTask runs during start. The constructor reads
 * the init provider, which is set only while RunInitializersAsync runs, so instances must be
 * created then. By default an initializer has Order 100, is named after its type, has no
 * dependencies and only logs when run.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Logging;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Hosting.Tasks
{
    [Scoped]
    [ServiceAlias(typeof(IInitializeTask))]
    public abstract class InitializeTask : IInitializeTask
    {
        private readonly ILogger? MyLogger;

        protected readonly ILogger? Logger;
        protected readonly IServiceProvider ServiceProvider;

        public InitializeTask()
        {
            this.ServiceProvider = HostServiceProvider.GetInitServiceProvider() ?? throw new NullReferenceException("HostServiceProvider is not initialized");
            this.Logger = this.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(this.GetType());
            this.MyLogger = this.ServiceProvider.GetService<ILoggerFactory>()?.CreateLogger(this.GetType().FullName + " (Platform.Hosting.InitializeTask)");
        }

        /// <summary>
        /// Lower values are preferred only among initializers whose dependencies are already met.
        /// </summary>
        public virtual int Order => 100;
        public virtual string Name => this.GetType().Name;
        /// <summary>
        /// Null or empty means the initializer is ready at once; entries must match other
        /// initializers' Name values.
        /// </summary>
        public virtual string[]? Dependencies => null;

        public virtual Task RunAsync(CancellationToken cancellationToken)
        {
            this.MyLogger.Debug("Run Initializer Task " + this.Name);

            return Task.CompletedTask;
        }
    }
}
