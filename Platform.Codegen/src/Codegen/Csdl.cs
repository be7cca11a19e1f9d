/*
 * Extension methods that pull the schema namespace and named elements (entity containers, entity,
 * complex and enum types) out of an OData CSDL document, plus helpers that turn EDM type names
 * into C# type names. Element lookups default to the EDM XML namespace but accept another one.
 */
using System.Xml.Linq;

namespace Platform.Codegen;

public static class Csdl
{
    public const string SchemaNamespace = "http://docs.oasis-open.org/odata/ns/edm";
        
    public static string GetSchemaNamespace(this XDocument document, string ns = SchemaNamespace)
    {
        var schema = document.Descendants(XName.Get("Schema", ns)).FirstOrDefault();
        // Only the first Schema element counts; a missing Schema element or Namespace attribute
        // yields an empty string.
        return schema?.Attribute("Namespace")?.Value ?? string.Empty;
    }

    public static IEnumerable<(string name, XElement element)> GetCsdlElements(this XDocument document, string name, string ns = SchemaNamespace)
    {
        // Lazy: it searches the whole tree on enumeration and skips elements whose Name attribute
        // is missing or empty.
        foreach (var element in document.Descendants(XName.Get(name, ns)))
        {
            var elementName = element.Attribute("Name")?.Value;
            if (!string.IsNullOrEmpty(elementName))
                yield return (elementName, element);
        }
    }
        
    public static IEnumerable<(string name, XElement element)> GetEntityContainers(this XDocument document, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "EntityContainer", ns);
    }

    public static IEnumerable<(string name, XElement element)> GetEntityTypes(this XDocument document, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "EntityType", ns);
    }

    public static IEnumerable<(string name, XElement element)> GetComplexTypes(this XDocument document, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "ComplexType", ns);
    }
        
    public static IEnumerable<(string name, XElement element)> GetEnumTypes(this XDocument document, string ns = SchemaNamespace)
    {
        return GetCsdlElements(document, "EnumType", ns);
    }
        
    public static string EdmTypeToCsTypeBase(string source, string @namespace)
    {
        if (String.IsNullOrEmpty(source))
            return source;
            
        // These four EDM types need a C# name other than the stripped one.
        switch (source)
        {
            case "Edm.Binary":
                return "byte[]";
            case "Edm.Date":
                return "Microsoft.OData.Edm.Date";
            case "Edm.TimeOfDay":
                return "Microsoft.OData.Edm.TimeOfDay";
            case "Edm.Duration":
                return "TimeSpan";
        }
            
        // Example: "Edm.String" becomes "String", and "My.Ns.Order" with namespace "My.Ns" becomes
        // "Order".
        return source.Replace("Edm.", "").Replace(@namespace + ".", "");
    }
        
    public static string EdmTypeToCsType(string source, bool isNullable, string @namespace, string collectionTemplate = "IList<{type}>" )
    {
        if (String.IsNullOrEmpty(source))
            return source;

        if (source.StartsWith("Collection("))
        {
            // Drops the 11 characters of "Collection(" and then the closing parenthesis.
            source = source.Remove(0, 11);
            source = source.Remove(source.Length - 1, 1);
            // The element type is never made nullable and always uses the default template.
            // Example: "Collection(Edm.Int32)" gives "IList<Int32>", and no "?" is added to the
            // collection itself.
            source = EdmTypeToCsType(source, false, @namespace);
            source = collectionTemplate.Replace("{type}", source); 
            return source;
        }
        
        source = EdmTypeToCsTypeBase(source, @namespace);
        // Example: "Edm.Int32" with isNullable gives "Int32?".
        if (isNullable)
            source += "?";
        
        return source;
    }
}
