using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;

namespace Platform.EntityFramework
{
    /// <summary>
    /// Tuples compare by value, so two contexts share a cached model only when their type, Sqlite
    /// flag and, for synchronisation contexts, synchronisation flag all match. The two-part and
    /// three-part tuple shapes never equal each other, keeping synchronisation-capable contexts
    /// apart from the rest.
    /// </summary>
    public class PlatformModelCacheKeyFactory : IModelCacheKeyFactory
    {
        /// <summary>
        /// Creates the key for caching a model.
        /// </summary>
        /// <param name="context" type="Microsoft.EntityFrameworkCore.DbContext">
        ///     <para>
        /// The context for the key.
        /// </para>
        ///     <para>
        /// The database providers must ensure that models built for database instances with different schemas
        /// result in different keys. Otherwise, internal Entity Framework Core code will corrupt the model cache.
        /// </para>
        /// </param>
        /// <returns>
        ///     <para>
        /// The key.
        /// </para>
        /// </returns>
        /// <remarks>
        ///     <para>
        /// The data type is immutable.
        /// </para>
        /// </remarks>
        public object Create(DbContext context)
            => context is IDbContextWithSynchronisation dbContextWithSynchronisation ? (context.GetType(), context.Database.IsSqlite(), dbContextWithSynchronisation.IsInSynchronisationContext) : (context.GetType(), context.Database.IsSqlite());
    }
}
