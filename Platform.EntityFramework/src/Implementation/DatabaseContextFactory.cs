/*
 * Resolves DbContext instances of the requested type from the injected service provider through
 * GetTransientDisposableService, which handles their creation.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Implementation {
    public class DatabaseContextFactory : IDatabaseContextFactory {
        private readonly IServiceProvider ServiceProvider;

        public DatabaseContextFactory(IServiceProvider serviceProvider) {
            ServiceProvider = serviceProvider;
        }

        public T CreateContext<T>() where T : DbContext {
            return ServiceProvider.GetTransientDisposableService<T>();
        }
    }
}
