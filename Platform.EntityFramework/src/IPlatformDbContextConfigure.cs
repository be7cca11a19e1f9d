using Microsoft.EntityFrameworkCore;

using Platform.EntityFramework.Options;


namespace Platform.EntityFramework
{
    /// <summary>
    /// The interface is called by Platform dbContext to configure the database context using the given options.
    /// </summary>
    public interface IPlatformDbContextConfigure
    {
        /// <summary>
        /// Both overloads funnel into the two-argument form, so an implementation only has to
        /// handle a null options value paired with a name.
        /// </summary>
        DbOptions GetOptions(DbOptions options = default, string name = default);
        DbOptions GetOptions(string name) => GetOptions(null, name);

        /// <summary><c>
        /// var builder = new DbContextOptionsBuilder&lt;MyDbContext&gt;();
        /// GetConfigurator().Configure(builder);
        /// </c></summary>
        void Configure(DbContextOptionsBuilder builder, DbOptions options = default, string name = default);
        /// <summary>
        /// Passing null options lets the implementation resolve the configuration from the name
        /// alone.
        /// </summary>
        void Configure(DbContextOptionsBuilder builder, string name) => Configure(builder, null, name);
    }

    /// <summary>
    /// The configurator of the <typeparamref name="TContext"/> context, as the context factory registers it.
    /// </summary>
    public interface IPlatformDbContextConfigure<TContext> : IPlatformDbContextConfigure
        where TContext : DbContext
    {
    }
}
