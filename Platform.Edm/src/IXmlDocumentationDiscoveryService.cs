/*
 * Picks the assemblies whose XML documentation applies to a given server model service.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Platform.Edm;

public interface IXmlDocumentationDiscoveryService
{
    IEnumerable<Assembly> GetXmlDocumentationAssemblies(IEdmServerModelService service);
}
