/*
 * Contract for obtaining either one instance or every available instance of T.
 */
using System;
using System.Collections.Generic;

namespace Platform.Services
{
    [Obsolete("Use IServiceProvider with custom factories")]
    public interface IServiceFactory<T>
    {
        IEnumerable<T> GetServices();
        T GetService();
    }
}
