/*
 * Wraps one reflected CLR property of an entity as property metadata and, when built from a
 * PropertyInfo, links it to the same-named property of the owning entity's EDM type.
 */
using System;
using System.Reflection;
using Microsoft.OData.Edm;
using Platform.Metadata.Edm.Models;

namespace Platform.Metadata.Edm;

public class EdmMetadataProperty<TEntity, TProperty> : MetadataPropertyBase<TEntity, TProperty>
    where TEntity : class, new()
{
    public EdmMetadataProperty(EdmMetadataEntity<TEntity> metadata, PropertyInfo info)
        : base(metadata, info)
    {
        // The lookup is by CLR property name, so EdmProperty stays null when the EDM type declares
        // no property with that name.
        EdmProperty = metadata.EdmEntityType.FindProperty(info.Name);
    }

    protected EdmMetadataProperty(EdmMetadataEntity<TEntity> metadata, string name, Type type)
        : base(metadata, name, type)
    {
    }

    public IEdmProperty? EdmProperty { get; set; }
}
