/*
 * Builds Entity Framework contexts for SQL Server from layered options. Configuration sections are
 * cached per name, then merged into the options a caller supplies, filling only the properties
 * that are still null. GetConfiguration is the common path for GetOptions, Configure and Create.
 * It resolves the connection string, looks up a migration level from the database, and attaches
 * the exception and concurrency services. Configure applies the merged options to a
 * DbContextOptionsBuilder, and Create activates the context through ServiceProvider. The per-name
 * options cache belongs to each instance, while the migration-level cache is static and is keyed
 * by file, server and catalog.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Platform.DependencyInjection;
using Platform.EntityFramework.Options;
using Platform.EntityFramework.Services;
using Platform.Services;
using Platform.Sql;
using System;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Data.SqlClient;

namespace Platform.EntityFramework;

/// <summary>
/// Represents the platform db context factory base class.
/// </summary>
/// <typeparam name="TContext">The context type.</typeparam>
/// <typeparam name="TOptions">The options type.</typeparam>
/// <seealso cref="IPlatformDbContextFactory{TContext}" />
[Singleton]
[ServiceAlias(typeof(IPlatformDbContextFactory<>))]
[ServiceAlias<IPlatformDbContextConfigure>]
[ServiceAlias(typeof(IPlatformDbContextConfigure<>))]
[GenerateService<ILoggerFactory>]
[GenerateService<IConfiguration>]
[GenerateService<IExceptionProcessingService>]
[GenerateService<IConcurrencyProcessingFactory>]
public abstract partial class PlatformDbContextFactoryBase<TContext, TOptions> : IPlatformDbContextFactory<TContext>, IPlatformDbContextConfigure<TContext>, IPlatformDbContextConfigure
    where TContext : PlatformDbContext<TContext, TOptions>
    where TOptions : DbOptions, new()
{
    /// <summary>
    /// Gets the default options.
    /// </summary>
    /// <param name="options">The options. Default is null.</param>
    /// <param name="name">The name. Default is null.</param>
    /// <returns>The db options.</returns>
    public virtual DbOptions GetOptions(DbOptions? options = null, string? name = null)
    {
        // The cast accepts only TOptions or null; any other DbOptions subtype throws
        // InvalidCastException.
        return GetConfiguration((TOptions?)options, name);
    }

    /// <summary>
    /// Configures the builder.
    /// </summary>
    /// <param name="builder">The builder.</param>
    /// <param name="options">The options. Default is null.</param>
    /// <param name="name">The name. Default is null.</param>
    public virtual void Configure(DbContextOptionsBuilder builder, DbOptions? options = null, string? name = null)
    {
        var config = GetConfiguration((TOptions?)options, name);
        // Logging uses LoggerFactory unless config.Logging is explicitly false, and falls back to
        // NullLoggerFactory when either is null. Sensitive-data logging and detailed errors turn
        // on only for an explicit true, not for null.
        builder = builder
            .UseLoggerFactory((config.Logging == false ? null : LoggerFactory) ?? NullLoggerFactory.Instance)
            .EnableSensitiveDataLogging(config.IncludeSensitiveData == true)
            .EnableDetailedErrors(config.IncludeDetailedErrors == true)
            .SetPlatformOptions(config)
            .ReplaceService<IModelCacheKeyFactory, PlatformDbContextModelCacheKeyFactory>();
        // An existing connection object takes precedence over the connection string; both branches
        // apply the same ConfigureSql.
        if (config.Connection != null)
        {
            builder = builder.UseSqlServer(config.Connection, sql => ConfigureSql(sql, config));
        }
        else
        {
            builder = builder.UseSqlServer(config.ConnectionString, sql => ConfigureSql(sql, config));
        }
        // The callback runs last, so it can override anything set above.
        if (config.ConfigurationCallback != null)
        {
            config.ConfigurationCallback(builder);
        }
    }

    /// <summary>
    /// Configures the sql.
    /// </summary>
    /// <param name="options">The options.</param>
    /// <param name="config">The configuration.</param>
    protected virtual void ConfigureSql(SqlServerDbContextOptionsBuilder options, TOptions config)
    {
        if (config.ExecutionStrategyFactory != null)
        {
            options = options.ExecutionStrategy(config.ExecutionStrategyFactory);
        }
        if (!string.IsNullOrWhiteSpace(config.MigrationAssembly))
        {
            options = options.MigrationsAssembly(config.MigrationAssembly);
        }
        if (!string.IsNullOrWhiteSpace(config.MigrationTable))
        {
            options = options.MigrationsHistoryTable(config.MigrationTable);
        }
        // Retry is enabled only when a count is configured, and the error-code list defaults to
        // [13535] when none is given. Because this runs after the ExecutionStrategy call above,
        // the retrying strategy replaces a configured ExecutionStrategyFactory.
        if (config.SqlRetryCount != null)
        {
            options.EnableRetryOnFailure(config.SqlRetryCount.Value, config.GetSqlRetryMaximumDelay(), config.SqlRetryErrorCodes ?? [13535]);
        }

        // When no splitting behavior is configured, the value falls back to SingleQuery.
        options.UseQuerySplittingBehavior(config.QuerySplittingBehavior ?? QuerySplittingBehavior.SingleQuery);
    }

    public TContext CreateDbContext(string name)
    {
        return Create<TContext>(name: name);
    }

    public TContext CreateDbContext(DbOptions? options = null, string? name = null)
    {
        return Create<TContext>(options, name);
    }

    /// <summary>
    /// Each async overload builds the context synchronously and returns an already completed task.
    /// </summary>
    public Task<TContext> CreateDbContextAsync(CancellationToken cancellationToken)
    {
        return Task.FromResult(Create<TContext>());
    }

    public Task<TContext> CreateDbContextAsync(string name, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Create<TContext>(name: name));
    }

    public Task<TContext> CreateDbContextAsync(DbOptions options, CancellationToken cancellationToken)
    {
        return Task.FromResult(Create<TContext>(options: options));
    }

    public Task<TContext> CreateDbContextAsync(DbOptions? options = null, string? name = null, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Create<TContext>(options, name));
    }

    /// <summary>
    /// Creates the db context
    /// </summary>
    /// <typeparam name="TDerivedContext">The context type.</typeparam>
    /// <param name="options">The options. Default is null.</param>
    /// <param name="name">The name. Default is null.</param>
    /// <returns>The context.</returns>
    protected virtual TDerivedContext Create<TDerivedContext>(DbOptions? options = null, string? name = null)
         where TDerivedContext : TContext
    {
        // The builder is typed to the derived context and filled by Configure. ActivatorUtilities
        // then passes builder.Options explicitly and resolves the remaining constructor parameters
        // from ServiceProvider.
        var builder = new DbContextOptionsBuilder<TDerivedContext>();
        Configure(builder, options, name);
        if (ServiceProvider == null)
        {
            throw new NullReferenceException($"Module {nameof(ServiceProvider)} is not initialized");
        }
        return ActivatorUtilities.CreateInstance<TDerivedContext>(ServiceProvider, builder.Options);
    }

    /// <summary>
    /// Holds the options loaded from configuration for each name, with a null name stored under the
    /// "" key. Access is serialized by locking the dictionary itself.
    /// </summary>
    private Dictionary<string, TOptions> Options = [];

    private TOptions? GetOptions(string name)
    {
        name ??= "";
        lock (Options)
        {
            return Options.TryGetValue(name, out var options) ? options : null;
        }
    }

    private void SetOptions(string name, TOptions? options)
    {
        name ??= "";
        lock (Options)
        {
            // A null value removes the entry, so the next GetConfiguration for that name reloads
            // from configuration.
            if (options == null)
            {
                Options.Remove(name);
                return;
            }
            Options[name] = options;
        }
    }

    private TOptions LoadOptions(string? name)
    {
        // Get returns null when the Database section is missing or Configuration is null, which is
        // why a fresh TOptions is created next.
        var config = Configuration?.GetSection("Database").Get<TOptions>();
        config ??= new TOptions();
        if (Configuration != null)
        {
            // These fall back to Logging:Options only when the Database section left them null.
            // GetValue<bool> yields false for a missing key, so after this step they are never
            // null.
            config.IncludeDetailedErrors ??= Configuration.GetSection("Logging").GetSection("Options").GetValue<bool>(nameof(config.IncludeDetailedErrors));
            config.IncludeSensitiveData ??= Configuration.GetSection("Logging").GetSection("Options").GetValue<bool>(nameof(config.IncludeSensitiveData));
            // Binding overwrites only the keys present, so later sections win. For example,
            // Database:Default:SqlRetryCount=3 together with Database:Reports:SqlRetryCount=5
            // gives 5 for the name "Reports" and 3 for any other name.
            Configuration.GetSection("Database").GetSection("Default").Bind(config);
            if (!string.IsNullOrWhiteSpace(name))
            {
                Configuration.GetSection("Database").GetSection(name).Bind(config);
            }
        }
        return config;
    }

    /// <summary>
    /// Merges the options.
    /// </summary>
    /// <param name="options">The options.</param>
    /// <param name="config">The configuration.</param>
    /// <returns>The options.</returns>
    protected virtual TOptions MergeOptions(TOptions options, TOptions config)
    {
        // Copies a value from config only where the caller's value is null. A caller SqlRetryCount
        // of null with a config value of 3 becomes 3, while a caller value of 5 stays 5.
        // Non-nullable value-type properties are never null once boxed, so they keep the caller's
        // value even when it is the default. Reference values are assigned, not cloned.
        foreach (var property in typeof(TOptions).GetProperties())
        {
            if (property.CanWrite && property.CanRead)
            {
                var value = property.GetValue(options);
                if (value == null)
                {
                    value = property.GetValue(config);
                    property.SetValue(options, value);
                }
            }
        }
        return options;
    }

    /// <summary>
    /// Gets the options configuration.
    /// </summary>
    /// <param name="options">The options.</param>
    /// <param name="name">The name.</param>
    /// <returns>The options.</returns>
    protected TOptions GetConfiguration(TOptions? options, string? name)
    {
        // A null name is passed through and mapped to the "" key by GetOptions.
        var config = GetOptions(name!);
        if (config == null)
        {
            config = LoadOptions(name);
            SetOptions(name!, config);
        }
        // A fresh TOptions is created when none is given, so the merge never writes into the
        // cached instance.
        options ??= new TOptions();
        options = MergeOptions(options, config);
        options.ConnectionString ??= options.Connection?.ConnectionString;
        var connectionString   = options.ConnectionString;
        var migrationsTable    = options.MigrationTable;
        var migrationLevel     = options.MigrationLevel;
        // The database is queried only when a connection string exists and neither the caller nor
        // configuration supplied a level.
        if (connectionString != null && migrationLevel == null)
        {
            migrationLevel = LoadMigrationLevel(connectionString, migrationsTable);
        }
        options.MigrationLevel = migrationLevel;
        // Services are filled only when still null. If ConcurrencyProcessingFactory is null, the
        // concurrency service stays null.
        options.ExceptionProcessingService ??= ExceptionProcessingService;
        options.ConcurrencyProcessingService ??= ConcurrencyProcessingFactory?.Create(options.ConcurrencyMode);
        return options;
    }

    /// <summary>
    /// Loads the migration level.
    /// </summary>
    /// <param name="connectionString">The connection string.</param>
    /// <param name="migrationsHistoryTableName">The migrations history table name. Default is null.</param>
    /// <returns>The migration level.</returns>
    protected string? LoadMigrationLevel(string connectionString, string? migrationsHistoryTableName = null)
    {
        if (string.IsNullOrEmpty(connectionString))
        {
            return null;
        }
        var migrationLevel = GetMigrationLevel(connectionString);
        // Only a non-empty cached level counts as a hit. A cached "" therefore sends the lookup
        // back to the database on every call.
        if (!string.IsNullOrEmpty(migrationLevel))
        {
            return migrationLevel;
        }
        var sql = new SqlTools(connectionString);
        // A missing catalog returns null without caching, so the existence check repeats on the
        // next call.
        if (!sql.CheckIfCatalogExists())
        {
            return null;
        }
        var migrationVersion = sql.GetEntityFrameworkMigrationVersion(migrationsHistoryTableName);
        // Keeps the first 14 characters of the version. A 20-character version yields its first 14
        // characters, while a 9-character version yields "".
        migrationLevel = migrationVersion.Length < 14 ? "" : migrationVersion[..14];
        SetMigrationLevel(connectionString, migrationLevel);
        return migrationLevel;
    }

    /// <summary>
    /// The cache is static, so it is shared by every factory instance of the same closed generic
    /// type. Access is serialized by locking the dictionary.
    /// </summary>
    private static Dictionary<string, string?> MigrationLevels = [];

    private static string GetMigrationLevelKey(string connectionString)
    {
        var connectionStringBuilder = new SqlConnectionStringBuilder(connectionString);
        // Connection strings that differ only in credentials or other settings map to the same
        // key. A malformed string makes SqlConnectionStringBuilder throw.
        return $"{connectionStringBuilder.AttachDBFilename}|{connectionStringBuilder.DataSource}|{connectionStringBuilder.InitialCatalog}";
    }

    private static string? GetMigrationLevel(string connectionString)
    {
        var key = GetMigrationLevelKey(connectionString);
        lock (MigrationLevels)
        {
            return MigrationLevels.TryGetValue(key, out var value) ? value : null;
        }
    }

    private static void SetMigrationLevel(string connectionString, string? migrationLevel)
    {
        var key = GetMigrationLevelKey(connectionString);
        lock (MigrationLevels)
        {
            MigrationLevels[key] = migrationLevel;
        }
    }
}
