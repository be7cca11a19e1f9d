using System.Collections.Concurrent;
using Platform.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;

namespace Platform;

/// <summary>
/// Provides extension methods for any object
/// </summary>
public static class ObjectExtensions
{
    /// <summary>
    /// A weak table, so attached values are kept alive only as long as the source object and never
    /// keep it from being collected. Each object gets its own dictionary, and that dictionary is
    /// also the lock.
    /// </summary>
    private static ConditionalWeakTable<object, Dictionary<string, object?>> _AttachedProperties = new();

    /// <summary>
    /// Assigns an attached property value
    /// </summary>
    /// <typeparam name="TValue">The type of the attached property</typeparam>
    /// <param name="source">The object instance the attached property is associated with</param>
    /// <param name="name">The name of the attached property</param>
    /// <param name="value">The value to assign</param>
    /// <returns>The same value assigned</returns>
    public static TValue? SetAttachedValue<TValue>(this object source, string name, TValue? value)
    {
        // Creates the per-object dictionary on first use. Writing the same name again overwrites
        // the earlier value.
        var prop = _AttachedProperties.GetOrCreateValue(source);
        lock (prop)
        {
            prop[name] = value;
        }

        return value;
    }

    /// <summary>
    /// Fetches an attached property value
    /// </summary>
    /// <typeparam name="TValue">The type of the attached property</typeparam>
    /// <param name="source">The object instance the attached property is associated with</param>
    /// <param name="name">The name of the attached property</param>
    /// <param name="default">The default value if the attached property does not exist</param>
    /// <returns>The value associated with the attached property or the value provided in <paramref name="default"/></returns>
    public static TValue? GetAttachedValue<TValue>(this object source, string name, TValue? @default = default)
    {
        // Uses TryGetValue so that reading never creates an entry for an object with no attached
        // values.
        if (!_AttachedProperties.TryGetValue(source, out var prop))
        {
            return @default;
        }

        lock (prop)
        {
            if (!prop.TryGetValue(name, out var result))
            {
                return @default;
            }

            // A direct cast, so a stored value of an incompatible type throws InvalidCastException
            // instead of returning the default.
            return (TValue?)result;
        }
    }

    /// <summary>
    /// Attempts to obtain the value of an attached property
    /// </summary>
    /// <typeparam name="TValue">The type of the attached property</typeparam>
    /// <param name="source">The object instance the attached property is associated with</param>
    /// <param name="name">The name of the attached property</param>
    /// <param name="result">The value of the attached property (will be set to default if it does not exist)</param>
    /// <returns>True if the value exists, otherwise false</returns>
    public static bool TryGetAttachedValue<TValue>(this object source, string name, out TValue? result)
    {
        result = default;

        if (!_AttachedProperties.TryGetValue(source, out var prop))
        {
            return false;
        }

        lock (prop)
        {
            if (!prop.TryGetValue(name, out var property))
            {
                return false;
            }

            // A direct cast as in GetAttachedValue; a type mismatch throws rather than returning
            // false.
            result = (TValue?)property;
        }

        return true;
    }

    /// <summary>
    /// Wraps a list of item in a <see cref="List{T}"/>
    /// </summary>
    /// <typeparam name="T">The type the list is composed of</typeparam>
    /// <param name="item">The item to wrap in the list</param>
    /// <returns>The list containing the item</returns>
    public static List<T> AsList<T>(this T item)
    {
        return new List<T> { item };
    }

    /// <summary>
    /// Wraps a list of item in an array
    /// </summary>
    /// <typeparam name="T">The type the array is composed of</typeparam>
    /// <param name="item">The item to wrap in the array</param>
    /// <returns>The array containing the item</returns>
    public static T[] AsArray<T>(this T item)
    {
        return new[] { item };
    }

    /// <summary>
    /// Determines if the value/object is null or equals the default if it is a value type
    /// </summary>
    /// <param name="value">The value/interface</param>
    /// <returns>True if the value is null or is the default value if it is a value type</returns>
    public static bool IsNullOrDefault(this object? value)
    {
        if (value is null)
        {
            return true;
        }

        var type = value.GetType();
        // Reference types that are not null are never default. Boxed value types are compared
        // against their type's default value.
        if (type.IsClass)
        {
            return false; // Since its not null and its a class then it's not default
        }

        return value.Equals(type.GetDefaultValue());
    }
}
