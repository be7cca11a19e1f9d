/*
 * A factory that hands out EF change-notification services by resolving them from the dependency
 * injection container on demand.
 */
using System;

using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Implementation
{
    /// <inheritdoc cref="IQueryChangeNotificationFactoryEF" />
    public class QueryChangeNotificationFactoryEF : IQueryChangeNotificationFactoryEF
    {
        /// <summary>
        /// Provider instance
        /// </summary>
        private readonly IServiceProvider Provider;

        /// <summary>
        /// Constructs QueryChangeNotificationFactoryEF
        /// </summary>
        /// <param name="provider">Service provider for DI</param>
        public QueryChangeNotificationFactoryEF(IServiceProvider provider)
        {
            // Only stored here; no service is resolved until Create runs.
            Provider = provider;
        }

        /// <inheritdoc />
        public IQueryChangeNotificationEF Create()
        {
            // The `as` cast yields null if the service is unregistered or of another type. Whether
            // calls share an instance depends on its registered lifetime.
            return Provider.GetService(typeof(IQueryChangeNotificationEF)) as IQueryChangeNotificationEF;
        }
    }
}
