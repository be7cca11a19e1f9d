/*
 * Resolves either one or all registered instances of T on demand.
 */
namespace Platform.Services
{
    using System.Collections.Generic;

    public interface IServiceFactory<T>
    {
        IEnumerable<T> GetServices();

        T GetService();
    }
}
