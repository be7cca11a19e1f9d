/*
 * Declares a contract for finding a service type's implementation types and creating instances
 * from them.
 */
using System.Collections;

namespace Platform;

public interface IServiceResolver
{
    IEnumerable<Type> ResolveImplementationTypes(Type serviceType);
    IEnumerable<TService> CreateInstances<TService>(params object[] parameters);
    /// <summary>
    /// The non-generic overload returns an untyped IEnumerable, which is why System.Collections is
    /// imported.
    /// </summary>
    IEnumerable CreateInstances(Type type, params object[] parameters);
}
