/*
 * Applies model-wide column conventions by walking every entity type currently in the model and
 * reconfiguring matching properties through the entity builder: NOCASE collation on string
 * columns, SQL defaults for Guid Id keys and nullable date columns, and optional Timestamp
 * properties. Each method is independent and reads the model at call time, so it only affects
 * entities and properties already declared when it runs.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;


namespace Platform.EntityFramework
{
    /// <summary>
    /// Extension methods for <see cref="ModelBuilder"/> to manipulate model information.
    /// </summary>
    public static class ModelBuilderExtensions
    {
        /// <summary>
        /// Each string property becomes a NOCASE-collated column, for example a MaxLength of 50
        /// gives NVARCHAR(50) COLLATE NOCASE.
        /// </summary>
        public static void AllTextColumnsCollateNoCase(this ModelBuilder modelBuilder)
        {
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                foreach (var prop in entity.GetProperties())
                {
                    if (prop.ClrType == typeof(string))
                    {
                        // A null annotation means no length was configured for this property, so
                        // the unbounded TEXT type is chosen instead of a sized NVARCHAR.
                        var maxLength = prop.FindAnnotation("MaxLength");
                        if (maxLength is null)
                        {
                            modelBuilder.Entity(entity.ClrType)
                                        .Property(prop.Name)
                                        .HasColumnType("TEXT COLLATE NOCASE");
                        }
                        else
                        {
                            modelBuilder.Entity(entity.ClrType)
                                        .Property(prop.Name)
                                        .HasColumnType($"NVARCHAR({maxLength.Value}) COLLATE NOCASE");
                        }
                    }
                }
            }
        }

        public static void AllIdColumnsUseNewIdAsDefaultValue(this ModelBuilder builder)
        {
            // Only entity types with a Guid property named Id that is part of the primary key
            // qualify, and the database function supplies the value when an insert leaves it out.
            foreach (var entity in builder.Model.GetEntityTypes().Where(entity => entity.GetProperties().Any(p => p.Name == "Id" && p.IsPrimaryKey() && p.PropertyInfo.PropertyType == typeof(Guid))))
            {
                builder.Entity(entity.ClrType, o => o.Property("Id")
                                                    .HasDefaultValueSql("NewId()"));
            }
        }

        public static void AllIdColumnsUseNewSequentialIdAsDefaultValue(this ModelBuilder modelBuilder)
        {
            // Same selection as the method above, but the default is the SQL Server
            // NEWSEQUENTIALID function instead of NEWID.
            foreach (var entity in modelBuilder.Model.GetEntityTypes().Where(entity => entity.GetProperties().Any(p => p.Name == "Id" && p.IsPrimaryKey() && p.PropertyInfo.PropertyType == typeof(Guid))))
            {
                modelBuilder.Entity(entity.ClrType, o => o.Property("Id")
                                                        .HasDefaultValueSql("NewSequentialId()"));
            }
        }

        /// <summary>
        /// Every property named Timestamp whose type can hold null becomes optional.
        /// </summary>
        public static void AllTimestampColumnsAreNotRequired(this ModelBuilder modelBuilder)
        {
            // A property qualifies when its CLR type is a reference type or a Nullable<T>, so a
            // plain long or DateTime named Timestamp is left required.
            foreach (var entity in modelBuilder.Model.GetEntityTypes().Where(entity => entity.GetProperties().Any(p => p.Name == "Timestamp" && (!p.ClrType.IsValueType || Nullable.GetUnderlyingType(p.ClrType) != null))))
            {
                modelBuilder.Entity(entity.ClrType, o => o.Property("Timestamp")
                                                        .IsRequired(false));
            }
        }

        public static void AllDateTimeColumnsUseCurrentDateAsDefaultValue(this ModelBuilder modelBuilder)
        {
            foreach (var entity in modelBuilder.Model.GetEntityTypes())
            {
                // Only nullable columns backed by a CLR property are considered, which skips
                // shadow properties.
                foreach (var prop in entity.GetProperties().Where(p => p.IsColumnNullable() && p.PropertyInfo != null))
                {
                    // Nullable wrappers are unwrapped first, so DateTime? and DateTimeOffset? both
                    // match, and the column then defaults to GetDate() when an insert supplies no
                    // value.
                    if ((Nullable.GetUnderlyingType(prop.PropertyInfo.PropertyType) ?? prop.PropertyInfo.PropertyType) == typeof(DateTime)
                     || (Nullable.GetUnderlyingType(prop.PropertyInfo.PropertyType) ?? prop.PropertyInfo.PropertyType) == typeof(DateTimeOffset))
                    {
                        modelBuilder.Entity(entity.ClrType)
                                    .Property(prop.Name)
                                    .HasDefaultValueSql("GetDate()");
                    }
                }
            }
        }
    }
}
