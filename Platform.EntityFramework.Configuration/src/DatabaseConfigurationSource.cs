/*
 * Configuration source that returns the same provider from every Build call, so configuration
 * reads and the signal handler share one instance.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;

namespace Platform.EntityFramework.Configuration
{
    public class DatabaseConfigurationSource<TContext, TEntity> : IConfigurationSource
        where TContext : DbContext
        where TEntity : class, IConfigurationOption
    {
        private readonly DatabaseConfigurationProvider<TContext, TEntity> SingletonProvider;

        public DatabaseConfigurationSource(DatabaseConfigurationProvider<TContext, TEntity> singletonProvider) =>
            SingletonProvider = singletonProvider;

        public IConfigurationProvider Build(IConfigurationBuilder builder) => SingletonProvider;
    }
}
