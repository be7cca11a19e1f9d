/*
 * Adds no behavior to EdmMetadataEntity; it only passes the given IEdmModel to the base
 * constructor.
 */
using Microsoft.OData.Edm;
using Platform.Metadata.Edm.Models;

namespace Platform.Metadata.Edm
{
    public class EdmModelMetadataEntity<TEntity> : EdmMetadataEntity<TEntity> where TEntity : class, new()
    {
        public EdmModelMetadataEntity(IEdmModel model) : base(model) { }
    }
}
