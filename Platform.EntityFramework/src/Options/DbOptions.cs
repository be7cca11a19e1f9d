/*
 * Holds database settings registered under the ":Database" key: connection, migration, logging,
 * retry and concurrency settings, along with callbacks and services. GetModelKey builds a tuple
 * from the connection target and the settings that shape the model. HasMigration tests
 * MigrationLevel against a window of 14-character migration timestamps.
 */
using System.Data.Common;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.Data.SqlClient;
using Platform.DependencyInjection;
using System;

namespace Platform.EntityFramework.Options
{
    [OptionsRegistration(":Database")]
    public class DbOptions
    {
        /// <summary>
        /// Gives 14 characters, the same length that HasMigration slices its arguments to.
        /// </summary>
        private const string MigrationDateTimeFormat = "yyyyMMddHHmmss";

        public DbOptions() { }

        public DbOptions(ConcurrencyMode mode) {
            ConcurrencyMode = mode;
        }

        public DbConnection? Connection { get; set; }
        public string? ConnectionString { get; set; }
        public string? MigrationTable { get; set; }
        public string? MigrationAssembly { get; set; }
        public string? MigrationLevel { get; set; }
        public bool? IsDesignTime { get; set; }
        public bool? Logging { get; set; }
        public bool? IncludeSensitiveData { get; set; }
        public bool? IncludeDetailedErrors { get; set; }
        public ConcurrencyMode? ConcurrencyMode { get; set; }
        public QuerySplittingBehavior? QuerySplittingBehavior { get; set; }
        public int? SqlRetryCount { get; set; }
        public string? SqlRetryMaximumDelay { get; set; }
        public int[] SqlRetryErrorCodes { get; set; }
        public Action<DbContextOptionsBuilder>? ConfigurationCallback { get; set; }
        public Func<ExecutionStrategyDependencies, IExecutionStrategy>? ExecutionStrategyFactory { get; set; }
        public EntityFramework.IExceptionProcessingService ExceptionProcessingService { get; set; }
        public EntityFramework.IConcurrencyProcessing ConcurrencyProcessingService { get; set; }

        /// <b>30 seconds.</b>
        public TimeSpan GetSqlRetryMaximumDelay() => SqlRetryMaximumDelay.ToTimeSpan(TimeSpan.FromSeconds(30));

        /// <summary>
        /// Value tuples compare member by member, so two options objects give equal keys when these
        /// six values match. Only whether ConcurrencyMode is None goes into the key, and an unset
        /// mode counts as the enum's zero value.
        /// </summary>
        public virtual object GetModelKey()
        {
            var builder = new SqlConnectionStringBuilder(ConnectionString);

            return (
                builder.AttachDBFilename,
                builder.DataSource,
                builder.InitialCatalog,
                MigrationLevel,
                IsDesignTime ?? false,
                ConcurrencyMode.GetValueOrDefault() == EntityFramework.ConcurrencyMode.None
            );
        }

        /// <summary>
        /// Formats both bounds as 14-digit timestamps before comparing them as strings.
        /// </summary>
        public bool HasMigration(DateTime minimum, DateTime? maximum = null) => HasMigration(minimum.ToString(MigrationDateTimeFormat), maximum?.ToString(MigrationDateTimeFormat));

        public bool HasMigration(string minimum, string maximum = null)
        {
            // At design time every migration is reported as present.
            if (IsDesignTime == true) return true;

            // Keeps the first 14 characters, so a migration id made of a timestamp, an underscore
            // and a name is compared on its timestamp alone; a string shorter than 14 characters
            // throws.
            minimum = minimum?[0..14];
            maximum = maximum?[0..14];

            // For digit strings of equal length, string order matches numeric order. A null
            // MigrationLevel or a null bound skips that check.
            if (minimum != null && MigrationLevel != null && MigrationLevel.CompareTo(minimum) < 0) return false;

            if (maximum != null && MigrationLevel != null && MigrationLevel.CompareTo(maximum) > 0) return false;

            return true;
        }
    }
}
