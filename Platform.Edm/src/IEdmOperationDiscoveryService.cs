/*
 * Picks the assemblies holding operations for a given server model service.
 */
using System.Collections.Generic;
using System.Reflection;

namespace Platform.Edm;

public interface IEdmOperationDiscoveryService
{
    IEnumerable<Assembly> GetOperationAssemblies(IEdmServerModelService service);
}
