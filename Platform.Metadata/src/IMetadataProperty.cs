/*
 * Read-only contract for one property of an entity's metadata: its owning entity, CLR type,
 * category, key and navigation roles, and display strings. It also has accessors that get or set
 * the property's value or text on an entity instance, plus helpers that produce values, sort
 * expressions and expand paths.
 */
namespace Platform.Metadata
{
    public interface IMetadataProperty
    {
        IMetadataEntity EntityMetadata { get; }
        string PropertyName { get; }
        Type PropertyType { get; }
        MetadataPropertyType Type { get; }
        object? Sentinal { get; }
        bool IsValueProperty { get; }
        bool IsPrimaryKeyProperty { get; }
        bool IsPrincipalKeyNavigation { get; }
        bool IsForeignKeyProperty { get; }
        bool IsForeignKeyNavigation { get; }
        bool IsRequiredProperty { get; }
        bool IsReadOnlyProperty { get; }
        bool IsUniqueProperty { get; }
        bool IsDefaultSearchProperty { get; }
        string Label { get; }
        string Watermark { get; }
        string FormatString { get; }
        Models.MetadataNavigation? Navigation { get; }
        object GetValue(object entity);
        void SetValue(object entity);
        void SetValue(object entity, object value);
        string GetText(object entity);
        void SetText(object entity, string value);
        /// <summary>
        /// The destination and origin parameters default to null, so the same call works with or
        /// without them.
        /// </summary>
        object GetValue(object entity, IMetadataProperty? destination = null, Models.EntityOrigin[]? origin = null);
        Dictionary<string, bool> GetSortExpressions(IMetadataProperty? destination = null, Models.EntityOrigin[]? origin = null);
        string[] GetExpandPaths(IMetadataProperty? destination = null, Models.EntityOrigin[]? origin = null);
    }
}
