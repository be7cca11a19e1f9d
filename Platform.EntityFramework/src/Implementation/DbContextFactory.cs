/*
 * Creates entity-model contexts by resolving the requested context type from the injected service
 * provider through GetTransientDisposableService, so callers depend on IDbContextFactory rather
 * than on a concrete provider.
 */
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Abstract;
using System;

namespace Platform.EntityFramework.Implementation
{
    /// <summary>Фабрика создания контекста сущностной модели</summary>
    public class DbContextFactory : IDbContextFactory
    {
        private readonly IServiceProvider ServiceProvider;

        /// <summary>Объект инициализирован параметрами</summary>
        public DbContextFactory(IServiceProvider serviceProvider)
        {
            // Stored once; every CreateContext call resolves from this same provider.
            ServiceProvider = serviceProvider;
        }

        /// <summary>Создать контекст сущностной модели</summary>
        public T CreateContext<T>() where T : DbContext => ServiceProvider.GetTransientDisposableService<T>();
    }
}
