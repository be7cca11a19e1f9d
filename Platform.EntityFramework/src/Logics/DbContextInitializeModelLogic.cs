/*
 * Runs every model configuration registered for a context type while that context's model is being
 * built.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using System.Collections.Generic;
using System.Linq;

namespace Platform.EntityFramework.Logics
{
    internal class DbContextInitializeModelLogic<TContext>
        where TContext : PlatformDbContext<TContext>
    {
        private readonly TContext Context;

        private readonly ILogger Logger;

        private readonly IEnumerable<IModelConfiguration<TContext>> Configurations;

        #region Constructors

        public DbContextInitializeModelLogic(TContext context)
        {
            Context = context;

            // If no host service provider is set, the logger and the configurations stay null, and
            // InitializeModel then does nothing.
            Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILogger<DbContextInitializeModelLogic<TContext>>>();

            Configurations = HostServiceProvider.GetHostServiceProvider()?.GetServices<IModelConfiguration<TContext>>();
        }

        #endregion

        public void InitializeModel(ModelBuilder modelBuilder)
        {
            if (Configurations is not null)
                foreach (var configuration in Configurations.OrderBy(c => c.Priority))
                    configuration.Configure(modelBuilder, Context);
        }
    }
}
