using System.Reflection;

namespace Platform.Metadata.Models;

    /// <summary>
    /// Represents a property of an entity within the metadata system, encapsulating its characteristics
    /// such as name, type, nullability, uniqueness, and key information. Provides support for metadata
    /// introspection and schema building with associations to its containing entity's metadata.
    /// </summary>
    /// <typeparam name="TEntity">The type of the entity class this property belongs to.</typeparam>
    /// <typeparam name="TProperty">The type of the property.</typeparam>
    public class MetadataProperty<TEntity, TProperty> : MetadataPropertyBase<TEntity, TProperty> where TEntity : class, new()
    {
        /// <summary>
        /// Activator.CreateInstance in MetadataEntity calls this constructor by reflection, so its
        /// parameter order (metadata, info) has to match the arguments passed there.
        /// </summary>
        public MetadataProperty(MetadataEntityBase<TEntity> metadata, PropertyInfo info) : base(metadata, info)
        {
        }
        protected MetadataProperty(MetadataEntityBase<TEntity> entity, string name, Type type) : base(entity, name, type)
        {
        }

        /// <summary>
        /// This hides the base Entity with a cast to MetadataEntity, so it throws
        /// InvalidCastException when the property belongs to a different MetadataEntityBase
        /// subclass.
        /// </summary>
        public new MetadataEntity<TEntity> Entity => (MetadataEntity<TEntity>)base.Entity;
    }
