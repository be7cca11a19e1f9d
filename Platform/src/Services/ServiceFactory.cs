/*
 * Resolves T from the injected IServiceProvider on every call, without caching. GetService yields
 * null when nothing is registered, and GetServices yields an empty sequence.
 */
namespace Platform.Services
{
    using Microsoft.Extensions.DependencyInjection;
    using System;
    using System.Collections.Generic;

    public class ServiceFactory<T> : IServiceFactory<T>
    {
        private readonly IServiceProvider Provider;

        public ServiceFactory(IServiceProvider provider)
        {
            Provider = provider;
        }

        public IEnumerable<T> GetServices()
        {
            var result = Provider.GetServices<T>();
            return result;
        }

        public T GetService()
        {
            var result = Provider.GetService<T>();
            return result;
        }
    }
}
