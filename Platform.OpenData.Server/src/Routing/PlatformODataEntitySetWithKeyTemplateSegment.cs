/*
 * Translates a "/{key}" route value, paired with the entityset value, into a key segment. It finds
 * the set by a name match that ignores case. It then parses the raw key text as a URI literal of
 * the entity's first key property type and stores the typed value in UpdatedValues before adding a
 * KeySegment. If either route value is missing or no set matches, it returns false and adds
 * nothing.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.OData.Formatter;
using Microsoft.AspNetCore.OData.Routing;
using Microsoft.AspNetCore.OData.Routing.Template;
using Microsoft.OData;
using Microsoft.OData.Edm;
using Microsoft.OData.UriParser;

namespace Platform.OpenData.Server.Routing;

internal class PlatformODataEntitySetWithKeyTemplateSegment : ODataSegmentTemplate
{
    public override IEnumerable<string> GetTemplates(ODataRouteOptions options)
    {
        yield return "/{key}";
    }

    public override bool TryTranslate(ODataTemplateTranslateContext context)
    {
        if (!context.RouteValues.TryGetValue("entityset", out object valueSetName))
        {
            return false;
        }

        if (!context.RouteValues.TryGetValue("key", out object valueKey))
        {
            return false;
        }

        string entitySetName = valueSetName as string;
        string key = valueKey as string;

        IEdmEntitySet edmEntitySet = context.Model.EntityContainer.EntitySets().FirstOrDefault(e => string.Equals(
            entitySetName, e.Name,
            System.StringComparison.OrdinalIgnoreCase));

        if (edmEntitySet != null)
        {
            // The entity set segment
            EntitySetSegment entitySetSegment = new(edmEntitySet);

            // Get arguments
            IEdmEntityType entityType = entitySetSegment.EntitySet.EntityType();

            // Only the first key property is used, so the whole key text is parsed as that one
            // property's type.
            IEdmProperty keyProperty = entityType.Key().First();
            // For example, the text "42" with an Edm.Int32 key property becomes the integer 42.
            object parsedKey = ODataUriUtils.ConvertFromUriLiteral(key, ODataVersion.V4, context.Model, keyProperty.Type);
            // This overwrites the raw text under the same "key" name with the typed value.
            context.UpdatedValues["key"] = parsedKey;

            // Add the key
            string keyId = "DF908045-6922-46A0-82F2-2F6E7F43D1B1_key";
            // The same parsed value is stored again under a fixed second name, wrapped with its
            // EDM type.
            context.UpdatedValues[keyId] = new ODataParameterValue(parsedKey, keyProperty.Type);
            Dictionary<string, object> properties = new() { [keyProperty.Name] = parsedKey };

            // The segment
            KeySegment keySegment = new(properties, entityType, entitySetSegment.EntitySet);

            // Only the key segment is appended here; the entity set segment above is used just to
            // reach the set's entity type.
            context.Segments.Add(keySegment);

            return true;
        }

        return false;
    }
}
