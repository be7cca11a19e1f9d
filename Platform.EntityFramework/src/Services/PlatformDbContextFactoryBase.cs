/*
 * Builds SQL Server-backed platform DbContext instances from layered options. Options the caller
 * passes take priority, and any property they leave null is filled from options read once per name
 * from the "Database" configuration section and then cached. GetConfiguration does this merge,
 * adds the target database's migration level and attaches exception and concurrency services.
 * Configure turns the result into EF Core builder settings, and Create activates the context
 * through the module service provider. Module.ServiceProvider must be initialized before
 * construction and before each Create call.
 */
namespace Platform.EntityFramework.Services;

using System;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Reflection;

using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.ChangeTracking;

using Platform.DependencyInjection;
using Platform.EntityFramework.Options;

/// <summary>
/// Fixes the options type to DbOptions for contexts that need no custom options class.
/// </summary>
public abstract class PlatformDbContextFactoryBase<TContext> : PlatformDbContextFactoryBase<TContext, DbOptions>
    where TContext : PlatformDbContext<TContext>
{
    protected PlatformDbContextFactoryBase() : base()
    {
    }
}

/// <summary>
/// Provides a common base class for <see cref="IDbContextFactory{TContext}"/> implementations.
/// </summary>
/// <typeparam name="TContext">The type of context being created.</typeparam>
[Singleton]
public abstract class PlatformDbContextFactoryBase<TContext, TOptions> :
    IPlatformDbContextFactory<TContext>,
    IPlatformDbContextConfigure<TContext>,
    IPlatformDbContextConfigure
    where TContext : PlatformDbContext<TContext, TOptions>
    where TOptions : DbOptions, new()
{
    private readonly ILoggerFactory LoggerFactory;
    private readonly IConfiguration Configuration;
    /// <summary>
    /// Per-name cache of options loaded from configuration; a null name is stored under "", and
    /// every access locks the dictionary itself.
    /// </summary>
    private Dictionary<string, TOptions> Options = new Dictionary<string, TOptions>();
    /// <summary>
    /// Static, so one dictionary exists per closed generic type and is shared by all its factories;
    /// it maps a server/catalog key to that database's cached migration level.
    /// </summary>
    private static Dictionary<string, string> MigrationLevels = new Dictionary<string, string>();

    private readonly IExceptionProcessingService ExceptionProcessingService;
    private readonly IConcurrencyProcessingFactory ConcurrencyProcessingFactory;

    /// <summary>
    /// Logger factory and configuration are required and throw if unregistered. The exception and
    /// concurrency services use GetService and may stay null, so contexts then get none unless the
    /// caller's options supply one.
    /// </summary>
    public PlatformDbContextFactoryBase() : base()
    {
        if (Module.ServiceProvider == null)
        {
            throw new NullReferenceException("Module ServiceProvider is not initialized");
        }
        LoggerFactory = Module.ServiceProvider.GetRequiredService<ILoggerFactory>();
        Configuration = Module.ServiceProvider.GetRequiredService<IConfiguration>();
        ExceptionProcessingService = Module.ServiceProvider.GetService<IExceptionProcessingService>();
        ConcurrencyProcessingFactory = Module.ServiceProvider.GetService<IConcurrencyProcessingFactory>();
    }

    #region IPlatformDbContextConfigure

    /// <summary>
    /// The cast requires passed options to be TOptions or null; any other DbOptions subtype throws
    /// InvalidCastException.
    /// </summary>
    public virtual DbOptions GetOptions(DbOptions options = null, string name = null)
    {
        return GetConfiguration((TOptions)options, name);
    }

    public virtual void Configure(DbContextOptionsBuilder builder, DbOptions options = null, string name = null)
    {
        var config = GetConfiguration((TOptions)options, name);
        // Logging stays on unless config.Logging is explicitly false, in which case the null falls
        // through to NullLoggerFactory; sensitive data and detailed errors are off when unset.
        builder = builder
            .UseLoggerFactory((config.Logging != false ? LoggerFactory : null) ?? NullLoggerFactory.Instance)
            .EnableSensitiveDataLogging(config.IncludeSensitiveData ?? false)
            .EnableDetailedErrors(config.IncludeDetailedErrors ?? false)
            .SetPlatformOptions(config)
            .ReplaceService<IModelCacheKeyFactory, PlatformDbContextModelCacheKeyFactory>()
        ;
        // Each SQL Server provider setting is applied only when present in the options, so
        // provider defaults remain otherwise.
        Action<Microsoft.EntityFrameworkCore.Infrastructure.SqlServerDbContextOptionsBuilder> configurationCallback = (o) =>
        {
            if (config.ExecutionStrategyFactory != null)
            {
                o.ExecutionStrategy(config.ExecutionStrategyFactory);
            }
            if (!string.IsNullOrWhiteSpace(config.MigrationAssembly))
            {
                o.MigrationsAssembly(config.MigrationAssembly);
            }
            if (!string.IsNullOrWhiteSpace(config.MigrationTable))
            {
                o.MigrationsHistoryTable(config.MigrationTable);
            }
            if (config.SqlRetryCount.HasValue)
            {
                // Retry on failure is enabled only when SqlRetryCount has a value; with no
                // configured error codes the list holds just the single code written here.
                o.EnableRetryOnFailure(
                    config.SqlRetryCount.Value,
                    config.GetSqlRetryMaximumDelay(),
                    config.SqlRetryErrorCodes ?? new int[] { 13535 }
                );
            }
            // A null QuerySplittingBehavior becomes the enum's default value.
            o.UseQuerySplittingBehavior(config.QuerySplittingBehavior.GetValueOrDefault());
        };
        // An existing connection object takes precedence over the connection string.
        if (config.Connection != null)
        {
            builder = builder.UseSqlServer(config.Connection, configurationCallback);
        }
        else
        {
            builder = builder.UseSqlServer(config.ConnectionString, configurationCallback);
        }
        // The custom callback runs last, so it can override any setting made above.
        if (config.ConfigurationCallback != null)
        {
            config.ConfigurationCallback(builder);
        }
    }

    #endregion

    #region IPlatformDbContextFactory

    public TContext CreateDbContext(string name) =>
        Create<TContext>(null, name)
    ;

    public TContext CreateDbContext(DbOptions options = null, string name = null) =>
        Create<TContext>(options, name)
    ;

    /// <summary>
    /// Creation is synchronous and wrapped in a completed task, the token is not observed, and this
    /// overload uses the unnamed configuration with no caller options.
    /// </summary>
    public Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken) =>
        Task.FromResult(Create<TContext>())
    ;

    public Task<TContext> CreateDbContextAsync(string name, CancellationToken cancellationToken = default(CancellationToken)) =>
        Task.FromResult(Create<TContext>(null, name))
    ;

    public Task<TContext> CreateDbContextAsync(DbOptions options, CancellationToken cancellationToken) =>
        Task.FromResult(Create<TContext>(options))
    ;

    public Task<TContext> CreateDbContextAsync(DbOptions options = null, string name = null, CancellationToken cancellationToken = default(CancellationToken)) =>
        Task.FromResult(Create<TContext>(options, name))
    ;

    #endregion

    /// <summary>
    /// Options are built for TContext even when a derived type is requested. ActivatorUtilities
    /// passes builder.Options as an explicit argument and resolves the remaining constructor
    /// parameters from the module provider.
    /// </summary>
    protected virtual TDerivedContext Create<TDerivedContext>(DbOptions options = null, string name = null)
        where TDerivedContext : TContext
    {
        var builder = new DbContextOptionsBuilder<TContext>();
        Configure(builder, options, name);
        if (Module.ServiceProvider == null)
        {
            throw new NullReferenceException("Module ServiceProvider is not initialized");
        }
        return ActivatorUtilities.CreateInstance<TDerivedContext>(Module.ServiceProvider, builder.Options);
    }

    private TOptions GetOptions(string name)
    {
        lock (Options)
        {
            // A miss yields null, which tells GetConfiguration to load and cache options from
            // configuration.
            return Options.TryGetValue(name ?? "", out var value) ? value : default(TOptions);
        }
    }

    private void SetOptions(string name, TOptions options)
    {
        name = name ?? "";
        lock (Options)
        {
            // Passing null removes the cached entry, so the next request reloads it.
            if (options == null)
            {
                Options.Remove(name);
            }
            else
            {
                Options[name] = options;
            }
        }
    }

    private TOptions LoadOptions(string name)
    {
        // Binding order sets precedence: the whole "Database" section, then "Database:Default",
        // then "Database:{name}", each overwriting keys it defines. A key present in both Default
        // and a "Reports" section ends up with the "Reports" value when name is "Reports".
        var options = (Configuration?.GetSection("Database").Get<TOptions>()) ?? new TOptions();
        if (Configuration != null)
        {
            // GetValue<bool> yields false for a missing key, so when configuration exists these
            // two flags are never null after this step.
            options.IncludeDetailedErrors ??= Configuration.GetSection("Logging").GetSection("Options").GetValue<bool>("IncludeDetailedErrors");
            options.IncludeSensitiveData ??= Configuration.GetSection("Logging").GetSection("Options").GetValue<bool>("IncludeSensitiveData");
            Configuration.GetSection("Database").GetSection("Default").Bind(options);
            if (!string.IsNullOrWhiteSpace(name))
            {
                Configuration.GetSection("Database").GetSection(name).Bind(options);
            }
        }
        return options;
    }

    /// <summary>
    /// Only public properties with both getter and setter are considered, and only those null on
    /// options take config's value. Non-nullable value-type properties are boxed and never null, so
    /// the caller's value, even a type default, always wins. Reference values are shared, not
    /// copied.
    /// </summary>
    protected virtual TOptions MergeOptions(TOptions options, TOptions config)
    {
        foreach (var configProperty in typeof(TOptions).GetProperties())
        {
            if (!configProperty.CanWrite || !configProperty.CanRead)
            {
                continue;
            }
            var value = configProperty.GetValue(options);
            if (value == null)
            {
                value = configProperty.GetValue(config);
                configProperty.SetValue(options, value);
            }
        }
        return options;
    }

    /// <summary>
    /// Get the configuration options
    /// </summary>
    /// <param name="options">Passed options that will have priority</param>
    protected TOptions GetConfiguration(TOptions options, string name)
    {
        // Loaded options are cached for the factory's lifetime, so configuration changes after the
        // first load for a name are not seen.
        var config = GetOptions(name);
        if (config == null)
        {
            config = LoadOptions(name);
            SetOptions(name, config);
        }
        // The caller's object, or a fresh one, receives the merged values and is itself returned,
        // so passed options are modified in place.
        options = options ?? new TOptions();
        options = MergeOptions(options, config);
        // Filling ConnectionString from the connection object lets the migration-level lookup
        // below run when only a connection was given.
        if (options.ConnectionString == null && options.Connection != null)
        {
            options.ConnectionString = options.Connection.ConnectionString;
        }
        var connectionString = options.ConnectionString;
        var migrationsHistoryTableName = options.MigrationTable;
        var migrationLevel = options.MigrationLevel;
        // An explicit MigrationLevel in the options skips the database lookup.
        if (connectionString != null && migrationLevel == null)
        {
            migrationLevel = LoadMigrationLevel(connectionString, migrationsHistoryTableName);
        }
        options.MigrationLevel = migrationLevel;
        options.ExceptionProcessingService ??= ExceptionProcessingService;
        // A concurrency service is created per call from the configured mode unless one was
        // already supplied.
        options.ConcurrencyProcessingService ??= ConcurrencyProcessingFactory?.Create(options.ConcurrencyMode);
        return options;
    }

    /// <summary>
    /// Checks the static cache first; on a miss it queries the database through SqlTools. A missing
    /// catalog returns null and caches nothing, so a later call checks again. Otherwise a
    /// 20-character version keeps its first 14 characters, any shorter version becomes "", and the
    /// result is cached under the connection's key.
    /// </summary>
    protected string LoadMigrationLevel(string connectionString, string migrationsHistoryTableName = null)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return null;
        }
        var migrationLevel = GetMigrationLevel(connectionString);
        if (string.IsNullOrEmpty(migrationLevel))
        {
            var tools = new Sql.SqlTools(connectionString);
            if (!tools.CheckIfCatalogExists())
            {
                return null;
            }
            var version = tools.GetEntityFrameworkMigrationVersion(migrationsHistoryTableName);
            if (version.Length < 14)
            {
                migrationLevel = "";
            }
            else
            {
                migrationLevel = version.Substring(0, 14);
            }
            SetMigrationLevel(connectionString, migrationLevel);
        }
        return migrationLevel;
    }

    /// <summary>
    /// The key ignores credentials and all other settings, so connection strings differing only
    /// there share one entry; DataSource "srv" and catalog "Shop" with no attached file give
    /// "|srv|Shop".
    /// </summary>
    private static string GetMigrationLevelKey(string connectionString)
    {
        var builder = new Microsoft.Data.SqlClient.SqlConnectionStringBuilder(connectionString);
        return $"{builder.AttachDBFilename}|{builder.DataSource}|{builder.InitialCatalog}";
    }

    private static string GetMigrationLevel(string connectionString)
    {
        var key = GetMigrationLevelKey(connectionString);
        lock (MigrationLevels)
        {
            return MigrationLevels.TryGetValue(key, out var migrationLevel) ? migrationLevel : null;
        }
    }

    private static void SetMigrationLevel(string connectionString, string migrationLevel)
    {
        var key = GetMigrationLevelKey(connectionString);
        lock (MigrationLevels)
        {
            MigrationLevels[key] = migrationLevel;
        }
    }
}
