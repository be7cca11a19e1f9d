using System.Collections.Generic;
using Platform.DependencyInjection;
using Platform.Metadata.Services;

namespace Platform.Metadata.Services;

    /// <summary>
    /// Represents a singleton service that provides metadata registration for entity types.
    /// This allows for dependency injection-based discovery of entity metadata rather than automatic instantiation.
    /// </summary>
    [Singleton]
    public class MetadataService : MetadataServiceBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataService"/> class.
        /// </summary>
        /// <param name="entities">The collection of metadata entities to register.</param>
        public MetadataService(IEnumerable<IMetadataEntity> entities)
        {
            // Each entity is stored under its EntityType, so when two registrations share a type
            // the one enumerated last replaces the earlier one instead of throwing.
            foreach (var entity in entities)
            {
                Entities[entity.EntityType] = entity;
            }
        }
    }
