using System.Reflection;
using System.Runtime.CompilerServices;

namespace Platform;

/// <summary>
/// Provides extension methods for <see cref="PropertyInfo"/>
/// </summary>
public static class PropertyInfoExtensions
{
    /// <summary>
    /// Determines if a property is marked as init-only
    /// </summary>
    /// <param name="property">The <see cref="PropertyInfo"/> instance to test</param>
    /// <returns>True if the property is marked as init-only, false otherwise</returns>
    public static bool IsInitOnly(this PropertyInfo property)
    {
        if (!property.CanWrite || property.SetMethod == null)
        {
            return false;
        }

        // Init-only setters carry the IsExternalInit modifier on their return parameter, and this
        // check relies on that.
        return property.SetMethod.ReturnParameter.GetRequiredCustomModifiers().Contains(typeof(IsExternalInit));
    }
}
