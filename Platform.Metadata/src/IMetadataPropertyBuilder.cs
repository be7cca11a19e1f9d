/*
 * Mutable counterpart of IMetadataProperty: every descriptive field has a setter, while the owning
 * Entity stays read-only. It carries only data and has no value accessors.
 */
using System.Diagnostics.Metrics;
using System.Reflection;

namespace Platform.Metadata
{
    public interface IMetadataPropertyBuilder
    {
        IMetadataEntity Entity { get; }
        string PropertyName { get; set; }
        Type PropertyType { get; set; }
        /// <summary>
        /// The System.Reflection PropertyInfo of the described member, which IMetadataProperty does
        /// not expose.
        /// </summary>
        PropertyInfo PropertyInfo { get; set; }
        MetadataPropertyType Type { get; set; }
        object? Sentinal { get; set; }
        bool IsValueProperty { get; set; }
        bool IsPrimaryKeyProperty { get; set; }
        bool IsPrincapleKeyProperty { get; set; }
        bool IsPrincipalKeyNavigation { get; set; }
        bool IsForeignKeyProperty { get; set; }
        bool IsForeignKeyNavigation { get; set; }
        bool IsRequiredProperty { get; set; }
        bool IsReadOnlyProperty { get; set; }
        bool IsUniqueProperty { get; set; }
        bool IsDefaultSearchProperty { get; set; }
        string Label { get; set; }
        string Watermark { get; set; }
        string FormatString { get; set; }
        Models.MetadataNavigation? Navigation { get; set; }
    }
}
