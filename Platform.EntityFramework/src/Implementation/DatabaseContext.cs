/*
 * Extends the EF Core DbContext so that a save can first stamp sync metadata, then publish a
 * changing notification before the database write and a changed notification after it, listing
 * added, modified and deleted entities. Notification subjects live in static dictionaries keyed by
 * the context type name plus connection info, so contexts of the same type on the same database
 * share one stream. Every save overload ends in InternalSaveChanges or InternalSaveChangesAsync,
 * which capture the change list before the base save runs. Helpers configure SQL Server from a
 * default connection string, or a shared in-memory SQLite database.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.Extensions.Logging;
using Platform.EntityFramework.Models;
using Platform.Extensions;
using Platform.Logging;
using Platform.Services;

namespace Platform.EntityFramework.Implementation {
    public abstract class DatabaseContext : DbContext, Abstract.IDbContextNotifications {
        private ILogger? Logger;
        protected readonly ILoggerFactory? LoggerFactory;
        protected readonly ITimestampService? TimestampService;
        protected DatabaseContext(
            ILoggerFactory? loggerFactory = default,
            ITimestampService? timestampService = default
        ) {
            // Only this constructor creates a logger; contexts built through the options
            // constructor leave Logger and LoggerFactory null.
            Logger = loggerFactory?.CreateLogger<DatabaseContext>();
            LoggerFactory = loggerFactory;
            TimestampService = timestampService;
        }

        protected DatabaseContext(DbContextOptions options, ITimestampService? timestampService = default) : base(options) {
            TimestampService = timestampService;
        }

        private LoggerContext? _LoggerContext;

        public LoggerContext LoggerContext {
            get {
                // Built once on first read; GetConnectionInfo throws for any provider other than
                // in-memory, SQLite or SQL Server, so reading this property fails on such a
                // provider.
                if (_LoggerContext is null) { _LoggerContext = new LoggerContext("Provider", Database.ProviderName, "Database", GetConnectionInfo()!); }
                return _LoggerContext;
            }
        }

        /// <summary>
        /// Gives a connection label used in logging and in NotificationKey: "Memory" for the
        /// in-memory provider, the data source for SQLite, and "server;catalog" for SQL Server,
        /// e.g. DataSource "db1" with InitialCatalog "Sales" gives "db1;Sales".
        /// </summary>
        protected string? GetConnectionInfo() {
            if (Database.IsInMemory()) { return "Memory"; }
            if (Database.IsSqlite()) {
                var connectionString = new SqliteConnectionStringBuilder(Database.GetDbConnection().ConnectionString);
                return connectionString.DataSource;
            }
            if (Database.IsSqlServer()) {
                var connectionString = new SqlConnectionStringBuilder(Database.GetDbConnection().ConnectionString);
                return $"{connectionString.DataSource};{connectionString.InitialCatalog}";
            }
            throw new ApplicationException("Unsupported Data Provider");
        }

        protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder) {
            // Defaults apply only when no options were supplied and a subclass overrides
            // DefaultConnectionString; otherwise the options builder is left as it is.
            if (!optionsBuilder.IsConfigured) {
                if (!string.IsNullOrEmpty(DefaultConnectionString)) { UseDefaultSqlServer(optionsBuilder); }
            }
            base.OnConfiguring(optionsBuilder);
        }

        protected virtual void OnConfiguringSqlServer(SqlServerDbContextOptionsBuilder optionsBuilder) {
            // The history table name is overridden only when a subclass supplies one; otherwise EF
            // keeps its default.
            if (!string.IsNullOrEmpty(MigrationHistoryTable)) { optionsBuilder.MigrationsHistoryTable(MigrationHistoryTable); }
        }

        protected virtual String? DefaultConnectionString { get; }
        protected virtual String? MigrationHistoryTable { get; }

        protected void UseDefaultSqlServer(DbContextOptionsBuilder builder) {
            if (LoggerFactory is not null) { builder.UseLoggerFactory(LoggerFactory); }
            builder.UseSqlServer(DefaultConnectionString!, OnConfiguringSqlServer);
        }

        /// <summary>
        /// With a shared-cache memory URI, every connection opened with this string sees the same
        /// in-memory database, which exists only while at least one such connection stays open.
        /// </summary>
        protected virtual string MemoryConnectionString => "Data Source=file:memdb?mode=memory&cache=shared";

        protected void InitializeInMemorySqlite() {
            // One opened connection per connection string is kept in a static dictionary and never
            // closed here, so the in-memory database survives between contexts.
            SqliteConnections.GetOrAdd(MemoryConnectionString, n => {
                var result = new SqliteConnection(MemoryConnectionString);
                result.Open();
                return result;
            });
        }

        protected SqliteConnection CreateSqliteConnection() {
            var result = new SqliteConnection(MemoryConnectionString);

            // SQLite collations belong to a connection, so NOCASE is registered again on every
            // open; columns using it then compare with .NET case-insensitive string comparison.
            result.StateChange += (s, e) => {
                var sqliteConnection = (SqliteConnection)s;
                if (e.CurrentState == ConnectionState.Open) {
                    sqliteConnection.CreateCollation("NOCASE", (x, y) => String.Compare(x, y, true));
                }
            };
            return result;
        }

        /// <summary>
        /// The keep-alive connection must exist before the context opens its own, or the in-memory
        /// database would vanish each time the context closes its connection.
        /// </summary>
        protected void UseInMemorySqlite(DbContextOptionsBuilder builder) {
            InitializeInMemorySqlite();
            if (LoggerFactory is not null) { builder.UseLoggerFactory(LoggerFactory); }
            builder.UseSqlite(CreateSqliteConnection());
        }

        private String? _NotificationKey;

        private String NotificationKey {
            // Computed once per instance, e.g. type OrdersContext on SQLite file app.db gives
            // "OrdersContext:app.db".
            get { return _NotificationKey ?? (_NotificationKey = GetType().Name + ":" + GetConnectionInfo()); }
        }

        private static ConcurrentDictionary<string, SqliteConnection> SqliteConnections = new ConcurrentDictionary<string, SqliteConnection>();

        /// <summary>
        /// Plain dictionaries guarded by locking on themselves; entries are never removed, so a
        /// subject outlives the contexts that created it.
        /// </summary>
        private static Dictionary<string, Subject<ChangingNotification>> _ChangingSubjects = new Dictionary<string, Subject<ChangingNotification>>();
        private static Dictionary<string, Subject<ChangedNotification>> _ChangedSubjects = new Dictionary<string, Subject<ChangedNotification>>();

        private Subject<ChangingNotification>? _ChangingSubject;

        private Subject<ChangingNotification>? ChangingSubject {
            get {
                // After the first lookup the subject is cached on the instance, so later reads
                // skip the lock; the lock ensures two contexts with the same key get the same
                // subject.
                if (_ChangingSubject is null) {
                    lock (_ChangingSubjects) {
                        if (!_ChangingSubjects.TryGetValue(NotificationKey, out _ChangingSubject)) {
                            _ChangingSubjects[NotificationKey] = _ChangingSubject = new ();
                        }
                    }
                }
                return _ChangingSubject;
            }
        }

        private Subject<ChangedNotification>? _ChangedSubject;

        private Subject<ChangedNotification>? ChangedSubject {
            get {
                if (_ChangedSubject is null) {
                    lock (_ChangedSubjects) {
                        if (!_ChangedSubjects.TryGetValue(NotificationKey, out _ChangedSubject)) {
                            _ChangedSubjects[NotificationKey] = _ChangedSubject = new ();
                        }
                    }
                }
                return _ChangedSubject;
            }
        }

        /// <summary>
        /// AsObservable hides the subject, so subscribers can listen but cannot push notifications.
        /// </summary>
        public IObservable<ChangingNotification>? ChangingObservable => ChangingSubject?.AsObservable();
        public IObservable<ChangedNotification>? ChangedObservable => ChangedSubject?.AsObservable();

        private ChangedNotificationItem CreateNotification(Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry entityEntry) {
            return new ChangedNotificationItem(entityEntry.State, entityEntry.Entity);
        }

        private ChangedNotification CreateNotifications(string? tag) {
            // Only Added, Deleted and Modified entries are reported; Unchanged and Detached
            // entries are skipped.
            var notifications = ChangeTracker.Entries()
                        .Where(e => e.State == EntityState.Added || e.State == EntityState.Deleted || e.State == EntityState.Modified)
                        .Select(e => CreateNotification(e)).ToArray();
            return new ChangedNotification {
                Notifications = notifications,
                Context = this,
                Tag = tag
            };
        }

        /// <summary>
        /// Each EF overload routes to the tagged versions with fromSync false, so ordinary saves
        /// also run sync stamping.
        /// </summary>
        public override int SaveChanges() => SaveChanges(default(string?), true);
        public override int SaveChanges(bool acceptAllChangesOnSuccess) => SaveChanges(null, acceptAllChangesOnSuccess);

        public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = new CancellationToken()) => SaveChangesAsync(default(string?), true, cancellationToken);
        public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = new CancellationToken()) => SaveChangesAsync(null, acceptAllChangesOnSuccess, cancellationToken);

        public virtual int SaveChanges(string? tag, bool acceptAllChangesOnSuccess = true) => InternalSaveChanges(tag, acceptAllChangesOnSuccess, false);
        public virtual Task<int> SaveChangesAsync(string? tag, bool acceptAllChangesOnSuccess = true, CancellationToken cancellationToken = default(CancellationToken))
            => InternalSaveChangesAsync(tag, acceptAllChangesOnSuccess, false, cancellationToken);

        /// <summary>
        /// fromSync true skips UpdateSyncInformation, so these saves keep the LastChangeDate and
        /// LastChangeOrigin entities already carry and add no tombstones.
        /// </summary>
        public virtual int SaveSyncChanges(string? tag, bool acceptAllChangesOnSuccess = true) => InternalSaveChanges(tag, acceptAllChangesOnSuccess, true);
        public virtual Task<int> SaveSyncChangesAsync(string? tag, bool acceptAllChangesOnSuccess = true, CancellationToken cancellationToken = default(CancellationToken))
            => InternalSaveChangesAsync(tag, acceptAllChangesOnSuccess, true, cancellationToken);

        public virtual async Task<int> InternalSaveChangesAsync(string? tag, bool acceptAllChangesOnSuccess = true, bool fromSync = false, CancellationToken cancellationToken = default(CancellationToken)) {
            using(new LoggerSection(Logger, LogLevel.Trace, "Notifications", LoggerContext)) {
                // Stamping runs first so that its edits and added tombstones count in the
                // HasChanges check, the notification list and the save itself.
                if (!fromSync) { UpdateSyncInformation(); }
                if (ChangeTracker.HasChanges()) { await OnChangingAsync(new ChangingNotification { Context = this, Tag = tag }, cancellationToken); }
                // Captured before the save because, with acceptAllChangesOnSuccess true, the base
                // save marks entries Unchanged and detaches deleted ones, leaving nothing to
                // report afterwards.
                var notifications = CreateNotifications(tag!);
                int result;
                using (new LoggerSection(Logger, LogLevel.Trace, "Save", LoggerContext)) {
                    result =  await base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken);
                }
                // The changed notification follows only a successful save; if the base save
                // throws, subscribers have seen the changing notification but get no changed one.
                if (notifications.Notifications.Length > 0) { await OnChangedAsync(notifications, cancellationToken); }
                return result;
            }
        }

        public virtual int InternalSaveChanges(string? tag, bool acceptAllChangesOnSuccess = true, bool fromSync = false) {
            using (new LoggerSection(Logger, LogLevel.Trace, "Notifications", LoggerContext)) {
                if (!fromSync) { UpdateSyncInformation(); }
                // Same order as the async path: stamp, notify changing, capture entries, save,
                // then notify changed.
                if (ChangeTracker.HasChanges()) { OnChanging(new ChangingNotification { Context = this, Tag = tag }); }
                var notifications = CreateNotifications(tag!);
                int result;
                using (new LoggerSection(Logger, LogLevel.Trace, "Save", LoggerContext)) {
                    result = base.SaveChanges(acceptAllChangesOnSuccess);
                }
                if (notifications.Notifications.Length > 0) { OnChanged(notifications); }
                return result;
            }
        }

        protected virtual void OnChanging(ChangingNotification context) { ChangingSubject?.OnNext(context); }

        protected virtual void OnChanged(ChangedNotification notifications) { ChangedSubject?.OnNext(notifications); }

        protected virtual async Task OnChangingAsync(ChangingNotification context, CancellationToken cancellationToken) {
            if (ChangingSubject is not null) { await ChangingSubject.OnNextAsync(context, cancellationToken); }
        }

        protected virtual async Task OnChangedAsync(ChangedNotification notifications, CancellationToken cancellationToken) {
            if (ChangedSubject is not null) { await ChangedSubject.OnNextAsync(notifications, cancellationToken); }
        }

        /// <summary>
        /// Subclasses return a non-empty origin to turn on sync stamping; the null default leaves
        /// it off.
        /// </summary>
        public virtual string? Origin => null;

        protected virtual void UpdateSyncInformation() {
            if (String.IsNullOrEmpty(Origin)) { return; }
            if (TimestampService is null) { return; }
            // One timestamp is shared by every entity stamped in this save.
            var now = TimestampService.GetNextTimestamp();
            // The ToArray snapshot lets the loop call Add for tombstones without changing the
            // sequence being enumerated.
            var entityEntries = ChangeTracker.Entries().Where(e => e.Entity is Abstract.IEntitySync).ToArray();
            foreach (var entityEntry in entityEntries) {
                // The filter and the cast both use the interface, so the cast never gives null here.
                var entity = (Abstract.IEntitySync)entityEntry.Entity;
                switch (entityEntry.State) {
                    case EntityState.Added:
                        entity.LastChangeDate = now;
                        entity.LastChangeOrigin = Origin;
                        break;
                    case EntityState.Deleted:
                        // The entity is still deleted; a tombstone row keeps its id, table name,
                        // timestamp and origin so the deletion can be synced.
                        Add(new EntityTombstone {
                            Id = entity.Id,
                            TableName = entityEntry.Metadata.GetTableName(),
                            LastChangeDate = now,
                            LastChangeOrigin = Origin,
                        });
                        break;
                    case EntityState.Modified:
                        entity.LastChangeDate = now;
                        entity.LastChangeOrigin = Origin;
                        break;
                }
            }
        }
    }
}
