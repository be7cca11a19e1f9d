/*
 * Tracks the migration level of the database a context is connected to, and lets code ask whether
 * that level falls in a range. InitializeMigrationLevel reads the level once per connection string
 * from the migrations history table and caches it in a shared, locked dictionary. The model cache
 * key factory then includes the level in the key, so databases at different levels get separate
 * compiled models.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.SqlServer.Infrastructure.Internal;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Platform.DependencyInjection;
using Platform.Sql;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Platform.EntityFramework.Logics
{
    public class DbContextMigrationLevelLogic<TContext>
        where TContext : PlatformDbContext<TContext>
    {
        private readonly TContext Context;

        private readonly ILogger Logger;

        #region Constructors

        public DbContextMigrationLevelLogic(TContext context)
        {
            Context = context;

            Logger = HostServiceProvider.GetHostServiceProvider()?.GetService<ILogger<DbContextMigrationLevelLogic<TContext>>>();
        }

        #endregion

        #region HasMigration

        public bool HasMigration(DateTime minimum, DateTime? maximum = default) =>
            HasMigration(minimum.ToString("yyyyMMddHHmmss"), maximum?.ToString("yyyyMMddHHmmss"));

        public bool HasMigration(string minimum, string maximum = default)
        {
            // Only the 14-digit timestamp prefix is compared. A string shorter than 14 characters
            // makes the range operator throw.
            minimum = minimum?[..14];
            maximum = maximum?[..14];

            // An unknown level (null) never excludes a migration, so the method returns true
            // whenever no level was loaded.
            if (minimum is not null && Level is not null && Level.CompareTo(minimum) < 0)
                return false;
            if (maximum is not null && Level is not null && Level.CompareTo(maximum) > 0)
                return false;

            return true;
        }

        #endregion

        #region Level

        internal class ModelCacheKeyFactory : IModelCacheKeyFactory
        {
            public object Create(DbContext context, bool designTime)
            {
                // A context with a known level gets a key that includes the level. Contexts at
                // different migration levels therefore do not share a cached model.
                if (context is TContext platformContext &&
                    platformContext.MigrationLevelLogic.Level is not null)
                    return (ContextType: "CareServerContext", Level: platformContext.MigrationLevelLogic.Level, designTime);
                else
                    return (ContextType: "CareServerContext", designTime);
            }
        }

        #endregion

        #region MigrationLevel

        /// <summary>
        /// Shared by all instances and keyed by connection string, so each database is queried once
        /// per process. Access is serialized by locking the dictionary.
        /// </summary>
        private static Dictionary<string, string> MigrationLevels = new();

        internal string Level;

        internal void InitializeMigrationLevel(DbContextOptionsBuilder optionsBuilder)
        {
            // If EF Model uses a ModelCacheKeyFactory..
            var option = optionsBuilder.Options.GetExtension<CoreOptionsExtension>();
            // The level is only needed when the replaced services include this key factory.
            // Otherwise it is left null.
            if (option?.ReplacedServices?.Values.Any(s => s == typeof(ModelCacheKeyFactory)) != true)
                return;

            var sqlOption = optionsBuilder.Options.GetExtension<SqlServerOptionsExtension>();
            if (sqlOption is null)
                return;

            var connectionString = sqlOption.ConnectionString;
            if (connectionString is null)
                return;

            lock (MigrationLevels)
            {
                if (!MigrationLevels.TryGetValue(connectionString, out var migrationLevel))
                {
                    var sqlTools = new SqlTools(connectionString, 480);

                    // The level stored is the first 14 characters of the latest migration id. The
                    // default history table name is used when none is configured.
                    migrationLevel = MigrationLevels[connectionString] = sqlTools.GetEntityFrameworkMigrationVersion(sqlOption.MigrationsHistoryTableName ?? "__EFMigrationsHistory").Substring(0, 14);
                }

                Level = migrationLevel;
            }
        }

        #endregion
    }
}
