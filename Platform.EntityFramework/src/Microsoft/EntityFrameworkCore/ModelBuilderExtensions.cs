using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Platform.EntityFramework;
using Platform.EntityFramework.Conversions;
using System;
using System.Linq;
using System.Reflection;

namespace Microsoft.EntityFrameworkCore;

public static class ModelBuilderExtensions
{
    public static void AllTextColumnsCollateNoCase(this ModelBuilder modelBuilder)
    {
        // by default different RDBMS are not case sensitive
        // so in theory we don't need to do anything.  BUT SQLite actually
        // IS case sensitive (can you believe it?) even on Windows.
        // by not setting the collation of the columns we end up with string searches
        // that are case sensitive.  
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var prop in entity.GetProperties())
            {
                if (prop.ClrType == typeof(string))
                {
                    //require all text fields NOT to use String-size
                    //for unbounded text fields, just let the RDBMS figure
                    //out how big, for instance, SqlServer uses NVARCHAR(MAX)
                    var maxLength = prop.FindAnnotation("MaxLength");
                    // Properties without a MaxLength annotation get TEXT, others NVARCHAR(n), e.g.
                    // MaxLength 50 gives "NVARCHAR(50) COLLATE NOCASE".
                    if (maxLength == null)
                    {
                        modelBuilder.Entity(entity.ClrType).Property(prop.Name).HasColumnType("TEXT COLLATE NOCASE");
                    } else
                    {
                        modelBuilder.Entity(entity.ClrType).Property(prop.Name).HasColumnType($"NVARCHAR({maxLength.Value}) COLLATE NOCASE");
                    }
                }
            }
        }
    }

    public static void AllIdColumnsUseNewIdAsDefaultValue(this ModelBuilder builder)
    {
        foreach (var entity in builder.Model.GetEntityTypes())
        {
            // Only entities whose primary key includes a Guid property named Id get the default;
            // PropertyInfo is dereferenced, so a shadow Id property would throw here.
            if (entity.GetProperties().Any(p => p.Name == "Id" && p.IsPrimaryKey() && p.PropertyInfo.PropertyType == typeof(Guid)))
            {
                builder.Entity(entity.ClrType, o =>
                {
                    o.Property("Id").HasDefaultValueSql("NewId()");
                });
            }
        }
    }

    public static void AllIdColumnsUseNewSequentialIdAsDefaultValue(this ModelBuilder modelBuilder)
    {
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            if (entity.GetProperties().Any(p => p.Name == "Id" && p.IsPrimaryKey() && p.PropertyInfo.PropertyType == typeof(Guid)))
            {
                modelBuilder.Entity(entity.ClrType, o =>
                {
                    // Sequential GUIDs keep new rows in increasing key order, unlike NewId().
                    o.Property("Id").HasDefaultValueSql("NewSequentialId()");
                });
            }
        }
    }

    public static void AllTimestampColumnsAreNotRequired(this ModelBuilder modelBuilder)
    {
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // Matches by name, for types that can hold null.
            if (entity.GetProperties().Any(p => p.Name == "Timestamp" && (!p.ClrType.IsValueType || Nullable.GetUnderlyingType(p.ClrType) != null)))
            {
                modelBuilder.Entity(entity.ClrType, o =>
                {
                    o.Property("Timestamp").IsRequired(false);
                });
            }
        }
    }

    public static void AllRowVersionColumnsConvertToUlong(this ModelBuilder modelBuilder)
    {
        var entities = modelBuilder.Model.GetEntityTypes();
        // One converter instance is shared by every RowVersion property.
        var conversionConverter = new RowVersionULongConverter();
        foreach (var entity in entities)
        {
            if (entity.GetProperties().Any(p => p.Name == "RowVersion"))
            {
                modelBuilder.Entity(entity.ClrType, o =>
                {
                    o.Property("RowVersion").HasConversion(conversionConverter);
                });
            }
        }
    }

    public static void AllDateTimeColumnsUseCurrentDateAsDefaultValue(this ModelBuilder modelBuilder)
    {
        //all nullable datetime properties should use the current date as their default value.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // Properties without a CLR property are skipped; both DateTime and DateTimeOffset,
            // nullable or not, are matched as long as the column is nullable.
            foreach (var prop in entity.GetProperties()
                .Where(p => p.IsColumnNullable() && p.PropertyInfo != null)
                .Where(p => (Nullable.GetUnderlyingType(p.PropertyInfo.PropertyType) ?? p.PropertyInfo.PropertyType) == typeof(DateTime) ||
                            (Nullable.GetUnderlyingType(p.PropertyInfo.PropertyType) ?? p.PropertyInfo.PropertyType) == typeof(DateTimeOffset)))
            {
                // The default applies only when the insert omits the column; an explicit null is
                // still stored as null.
                modelBuilder.Entity(entity.ClrType).Property(prop.Name).HasDefaultValueSql("GetDate()");
            }
        }
    }
}
