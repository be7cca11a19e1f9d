using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Options;

namespace Platform.EntityFramework;

/// <summary>
/// Overloads without a migration step return a context that is configured but not migrated. The
/// async overloads may also migrate, depending on configuration.
/// </summary>
public interface IPlatformDbContextFactory <TContext> {
    /// <summary>
    /// Creates and sets up a new database context from default database options specified in the configuration 
    /// </summary>
    /// <param name="name">Database options name, could be used to built several databases on one server, or to create several different database contexts to have access to different customers databases while targeting same database server </param>
    /// <returns></returns>
    TContext CreateDbContext(string name);

    /// <summary>
    /// Creates a new database context
    /// </summary>
    /// <param name="options">Database options, if not provided default options are being used</param>
    /// <param name="name">Override for the configured options database name</param>
    /// <returns>Configured, but not migrated database context</returns>
    TContext CreateDbContext(DbOptions options = null, string name = null);

    /// <summary>
    /// Creates a new database context and performs automated migration if it's required by a configuration 
    /// </summary>
    /// <param name="cancellationToken">Standard .net cancellation token </param>
    /// <returns>DbContext instance with configured and performed migration if required</returns>
    Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken);

    /// <summary>
    /// Creates and sets up a new database context from default database options specified in the configuration 
    /// </summary>
    /// <param name="name">Database options name, could be used to built several databases on one server, or to create several different database contexts to have access to different customers databases while targeting same database server </param>
    /// <param name="cancellationToken">Standard .net cancellation token </param>
    /// <returns>DbContext instance with configured and performed migration if required</returns>
    Task<TContext> CreateDbContextAsync(string name, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a new database context and performs automated migration if it's required by a configuration 
    /// </summary>
    /// <param name="options">Database options to use when creating the context</param>
    /// <param name="cancellationToken">Standard .net cancellation token </param>
    /// <returns>DbContext instance with configured and performed migration if required</returns>
    Task<TContext> CreateDbContextAsync(DbOptions options, CancellationToken cancellationToken);

    /// <summary>
    /// Creates a new database context and performs automated migration if it's required by a configuration 
    /// </summary>
    /// <param name="options">Database options to use when creating the context, if not provided default options are being used</param>
    /// <param name="name">Override for the configured options database name</param>
    /// <param name="cancellationToken">Standard .net cancellation token </param>
    /// <returns>DbContext instance with configured and performed migration if required</returns>
    Task<TContext> CreateDbContextAsync(DbOptions options = null, string name = null, CancellationToken cancellationToken = default);
}
