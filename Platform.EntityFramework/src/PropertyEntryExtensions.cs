using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;


namespace Platform.EntityFramework
{
    /// <summary>
    /// Extension Methods to assist with the <see cref="PropertyEntry">entity property</see>.
    /// </summary>
    public static class PropertyEntryExtensions
    {
        /// <summary>
        /// Gets the "Default Value" for the Property, which is either <c>Null</c> - if the type supports it - otherwise Activation, and for strings, an empty string. 
        /// </summary>
        /// <param name="property">The property whose type to use.</param>
        public static object GetDefaultValue(this PropertyEntry property)
        {
            // Nullable columns always default to null, even for strings and arrays.
            if (property.Metadata.IsColumnNullable()) return null;

            if (property.Metadata.ClrType == typeof(string)) return string.Empty;

            if (property.Metadata.ClrType == typeof(byte[])) return Array.Empty<byte>();

            if (property.Metadata.ClrType == typeof(char[])) return Array.Empty<char>();

            // Any other non-nullable type is created through its parameterless constructor, for
            // example 0 for int.
            return Activator.CreateInstance(property.Metadata.ClrType);
        }
    }
}
