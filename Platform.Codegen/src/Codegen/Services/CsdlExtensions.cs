/*
 * Extension methods that query a CSDL XML document for schema elements by local name within a
 * namespace, defaulting to the OData EDM namespace. Each typed lookup delegates to the generic
 * filter, which lazily yields matching descendants that carry a non-empty Name attribute.
 */
using System.Xml.Linq;

namespace Platform.Codegen.Services;

/// <summary>
/// Same lookups as Csdl, but these return only the elements.
/// </summary>
public static class CsdlExtensions
{
    /// <summary>
    /// Default XML namespace for every lookup; callers may pass another.
    /// </summary>
    private const string SchemaNamespace = "http://docs.oasis-open.org/odata/ns/edm";
        
    public static string GetSchemaNamespace(this XDocument document, string ns = SchemaNamespace)
    {
        // Only the first Schema in document order is read; later schemas are ignored.
        var schema = document.Descendants(XName.Get("Schema", ns)).FirstOrDefault();
        // Returns an empty string when there is no Schema element or it lacks a Namespace
        // attribute.
        return schema?.Attribute("Namespace")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Elements with a missing or empty Name attribute are skipped.
    /// </summary>
    public static IEnumerable<XElement> GetCsdlElements(this XDocument document, string name, string ns = SchemaNamespace)
    {
        // Deferred: the document is searched only when the result is enumerated, and again on each
        // enumeration.
        foreach (var element in document.Descendants(XName.Get(name, ns)))
        {
            var elementName = element.Attribute("Name")?.Value;
            if (!string.IsNullOrEmpty(elementName))
                yield return element;
        }
    }

        
    public static IEnumerable<XElement> GetEntityContainers(this XDocument document, string name, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "EntityContainer", ns);
    }

    public static IEnumerable<XElement> GetEntitieEntityTypes(this XDocument document, string name, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "EntityType", ns);
    }

    public static IEnumerable<XElement> GetComplexTypes(this XDocument document, string name, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "ComplexType", ns);
    }
        
    public static IEnumerable<XElement> GetEnumTypes(this XDocument document, string name, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "EnumType", ns);
    }
        
        
}
