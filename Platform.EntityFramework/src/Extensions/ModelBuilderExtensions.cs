using Microsoft.EntityFrameworkCore;
using Platform.EntityFramework.Abstract;
using System;
using System.Linq;

namespace Platform.EntityFramework.Extensions
{
    /// <summary>
    /// Contains DbModelBuilder Extensions.
    /// </summary>
    public static class ModelBuilderExtensions
    {
        /// <summary>
        /// Adds COLLATE NOCASE to all text columns.
        /// </summary>
        public static void AllTextColumnsCollateNoCase(this ModelBuilder modelBuilder)
        {
            // Call this after all entities and max lengths are configured; properties added later
            // are not changed. COLLATE NOCASE is SQLite syntax.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
                foreach (var property in entityType.GetProperties())
                    if (property.ClrType == typeof(string))
                    {
                        // The max length is read from the "MaxLength" annotation; with no such
                        // annotation the column becomes unbounded TEXT.
                        var maxLength = property.FindAnnotation("MaxLength");
                        if (maxLength == null)
                            modelBuilder.Entity(entityType.ClrType).Property(property.Name).HasColumnType("TEXT COLLATE NOCASE");
                        else
                            modelBuilder.Entity(entityType.ClrType).Property(property.Name).HasColumnType($"NVARCHAR({maxLength.Value}) COLLATE NOCASE");
                    }
        }

        /// <summary>
        /// Sets all Id columns to use NewId as a default value.
        /// </summary>
        public static void AllIdColumnsUseNewIdAsDefaultValue(this ModelBuilder builder)
        {
            // Only a Guid primary key property named exactly "Id" is affected. A shadow property
            // has no PropertyInfo, so the check can fail on one.
            foreach (var entityType in builder.Model.GetEntityTypes())
                if (entityType.GetProperties().Any(p => p.Name == "Id" && p.IsPrimaryKey() && p.PropertyInfo.PropertyType == typeof(Guid)))
                    builder.Entity(entityType.ClrType, o => o.Property("Id").HasDefaultValueSql("NewId()"));
        }

        /// <summary>
        /// Sets all Id columns to use NEWSEQUENTIALID as a default value.
        /// </summary>
        public static void AllIdColumnsUseNewSequentialIdAsDefaultValue(this ModelBuilder modelBuilder)
        {
            // NewSequentialId() is a SQL Server default, and SQL Server allows it only as a column
            // default.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
                if (entityType.GetProperties().Any(p => p.Name == "Id" && p.IsPrimaryKey() && p.PropertyInfo.PropertyType == typeof(Guid)))
                    modelBuilder.Entity(entityType.ClrType, o => o.Property("Id").HasDefaultValueSql("NewSequentialId()"));
        }

        /// <summary>
        /// Makes sure all Timestamp columns are IsRequired = false
        /// </summary>
        public static void AllTimestampColumnsAreNotRequired(this ModelBuilder modelBuilder)
        {
            // Any property named "Timestamp" whose type can hold null becomes optional.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
                if (entityType.GetProperties().Any(p => p.Name == "Timestamp" && (!p.ClrType.IsValueType || Nullable.GetUnderlyingType(p.ClrType) != null)))
                    modelBuilder.Entity(entityType.ClrType, o => o.Property("Timestamp").IsRequired(false));
        }

        /// <summary>
        /// Sets all nullable DateTime columns to use GetDate() as a default value.
        /// </summary>
        public static void AllDateTimeColumnsUseCurrentDateAsDefaultValue(this ModelBuilder modelBuilder)
        {
            // Only nullable DateTime or DateTimeOffset columns backed by a CLR property get the
            // default, so shadow properties are skipped.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes())
                foreach (var property in entityType.GetProperties().Where(p => p.IsColumnNullable() && p.PropertyInfo != null).Where
                    (p => (Nullable.GetUnderlyingType(p.PropertyInfo.PropertyType) ?? p.PropertyInfo.PropertyType) == typeof(DateTime)
                    || (Nullable.GetUnderlyingType(p.PropertyInfo.PropertyType) ?? p.PropertyInfo.PropertyType) == typeof(DateTimeOffset)))
                    modelBuilder.Entity(entityType.ClrType).Property(property.Name).HasDefaultValueSql("GetDate()");
        }

        /// <summary>
        /// Configures Tables with IEntitySync or IEntityTombstone to have an index on LastChangeDate and LastChangeOrigin columns.
        /// </summary>
        public static void ConfigureEntitySyncColumns(this ModelBuilder modelBuilder)

        {
            // Entities that implement either interface get two separate single-column indexes, not
            // one composite index; the properties must exist by those names.
            foreach (var entityType in modelBuilder.Model.GetEntityTypes().Where(e => typeof(IEntitySync).IsAssignableFrom(e.ClrType) || typeof(IEntityTombstone).IsAssignableFrom(e.ClrType)))
                modelBuilder.Entity(entityType.ClrType, o =>
                {
                    o.HasIndex("LastChangeDate");
                    o.HasIndex("LastChangeOrigin");
                });
        }
    }
}
