/*
 * Fills the metadata service from an OData EDM client model, alongside any entities passed to the
 * constructor. RunFactories walks each entity set in the model's container. It skips sets already
 * covered by an entity with the same TableName and sets whose EDM type resolves to no CLR type.
 * For the rest it builds an EdmMetadataEntity<T> by reflection and registers it keyed by CLR type,
 * then runs the base factories.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.OData.Edm;
using Platform.Edm;
using Platform.Metadata.Edm.Models;

namespace Platform.Metadata.Edm;

public class EdmMetadataService : MetadataServiceBase
{
    protected readonly IEdmClientModelService EdmModelService;

    public EdmMetadataService(
        IEdmClientModelService modelService,
        IEnumerable<IMetadataEntity>? entities = null
    )
    {
        EdmModelService = modelService;

        if (entities != null)
        {
            foreach (IMetadataEntity entity in entities)
            {
                // Keyed by CLR type, so a later entity with the same EntityType replaces an
                // earlier one.
                Entities[entity.EntityType] = entity;
            }
        }
    }

    public override void RunFactories()
    {
        foreach (Microsoft.OData.Edm.IEdmEntitySet? set in EdmModelService.Model.EntityContainer.EntitySets())
        {
            if (Entities.Any(m => m.Value.TableName == set.Name))
            {
                continue;
            }

            Type? type = EdmModelService.ResolveEntityType(set.EntityType());
            if (type == null)
            {
                continue;
            }

            IMetadataEntity? metadata = CreateMetadataEntity(type);
            if (metadata != null)
            {
                Entities[type] = metadata;
            }
        }

        // The base step runs only after every EDM-derived entity has been added to Entities.
        base.RunFactories();
    }

    protected virtual IMetadataEntity? CreateMetadataEntity(Type entityType)
    {
        // MakeGenericType throws if the resolved type breaks the class/new() constraint of
        // EdmMetadataEntity<>.
        Type type = typeof(EdmMetadataEntity<>).MakeGenericType(entityType);

        return Activator.CreateInstance(type, EdmModelService.Model) as IMetadataEntity;
    }
}
