using System.Reflection;
using Microsoft.EntityFrameworkCore;

namespace Platform.OpenData.Server;

/// <summary>
/// Helpers the EDM builders use: which CLR types are primitive to OData, and the context's table properties.
/// </summary>
public static class TypeHelpers
{
    /// <summary>
    /// Primitives, enums, string, decimal, the date/time types, Guid and byte[], also as nullable value types.
    /// </summary>
    public static bool IsSimpleType(this Type type)
    {
        type = Nullable.GetUnderlyingType(type) ?? type;
        return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
               || type == typeof(DateTimeOffset) || type == typeof(DateOnly) || type == typeof(TimeOnly) || type == typeof(TimeSpan)
               || type == typeof(Guid) || type == typeof(byte[]);
    }

    /// <summary>
    /// The context's public DbSet&lt;T&gt; properties, by entity type T.
    /// </summary>
    public static Dictionary<Type, PropertyInfo> GetTableProperties(this DbContext context)
        => context.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
                  .Where(p => p.PropertyType.IsGenericType && p.PropertyType.GetGenericTypeDefinition() == typeof(DbSet<>))
                  .GroupBy(p => p.PropertyType.GenericTypeArguments[0])
                  .ToDictionary(g => g.Key, g => g.First());
}
