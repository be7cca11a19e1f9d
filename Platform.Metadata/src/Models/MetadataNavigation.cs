/*
 * Describes a relationship between a foreign and a principal entity: the key properties on each
 * side, optional navigation properties, update and delete actions, and multiplicity, with the
 * actions and multiplicity defaulting to None.
 */
using System.Diagnostics.Metrics;
using System.Linq.Expressions;

namespace Platform.Metadata.Models
{
    public record MetadataNavigation(
        string Name,
        IMetadataProperty[] ForeignKey,
        IMetadataProperty[] PrincipalKey,
        IMetadataEntity ForeignEntity,
        IMetadataEntity PrincipalEntity,
        IMetadataProperty? ForeignKeyNavigation = null,
        IMetadataProperty? PrincipalKeyNavigation = null,
        MetadataNavigationCascadeAction UpdateAction = MetadataNavigationCascadeAction.None,
        MetadataNavigationCascadeAction DeleteAction = MetadataNavigationCascadeAction.None,
        MetadataNavigationMultiplicity Multiplicity = MetadataNavigationMultiplicity.None
        )
    {
    }
}
