/*
 * Translates a "/{entityset}" route value into an entity set segment. TryTranslate searches the
 * model container's entity sets for a name match that ignores case, and on a match appends an
 * EntitySetSegment to the context. A missing route value or an unknown name returns false without
 * adding any segment.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Platform.OpenData.Server.Routing;

internal class PlatformODataEntitySetTemplateSegment : ODataSegmentTemplate
{
    public override IEnumerable<string> GetTemplates(ODataRouteOptions options)
    {
        yield return "/{entityset}";
    }

    public override bool TryTranslate(ODataTemplateTranslateContext context)
    {
        if (!context.RouteValues.TryGetValue("entityset", out object valueSetName)) 
        {
            return false;
        }

        string entitySetName =  valueSetName as string;

        // For example, "orders" matches a set named "Orders". A non-string route value becomes
        // null here and matches no set.
        IEdmEntitySet edmEntitySet = context.Model.EntityContainer.EntitySets().FirstOrDefault(e => string.Equals(
            entitySetName, e.Name,
            System.StringComparison.OrdinalIgnoreCase));

        if (edmEntitySet != null)
        {
            EntitySetSegment segment = new(edmEntitySet);
            context.Segments.Add(segment);
            return true;
        }

        return false;
    }
}
