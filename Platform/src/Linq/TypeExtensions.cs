namespace Platform.Linq;

public static class TypeExtensions
{
    /// <summary>
    /// int? gives int; any other type is returned as it is.
    /// </summary>
    public static Type UnwrapNullableType(this Type type)
        => Nullable.GetUnderlyingType(type) ?? type;

    public static bool IsNullableValueType(this Type type)
        => Nullable.GetUnderlyingType(type) != null;

    /// <summary>
    /// default(T) for the type: a zeroed value type, or null for a reference type.
    /// </summary>
    public static object? GetDefaultValue(this Type type)
        => type.IsValueType ? Activator.CreateInstance(type) : null;
}
