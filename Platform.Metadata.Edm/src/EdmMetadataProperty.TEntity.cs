/*
 * Reflected metadata property that also holds its matching EDM property, which the owning entity
 * assigns after construction.
 */
namespace Platform.Metadata.Edm;

using Microsoft.OData.Edm;
using Platform.Metadata.Models;
using System.Reflection;

public class EdmMetadataProperty<TEntity> : MetadataProperty<TEntity>
    where TEntity : class, new()
{
    public EdmMetadataProperty(MetadataEntityBase<TEntity> metadata, PropertyInfo info) : base(metadata, info)
    {
    }

    public IEdmProperty EdmProperty { get; set; } = null!;
}
