using Microsoft.EntityFrameworkCore.ChangeTracking;

namespace Platform.EntityFramework.Authorization
{
    /// <summary>
    /// Used to handle changes to an entity if it can be saved.
    /// </summary>
    /// <typeparam name="TEntity">The type of entity.</typeparam>
    public interface IDbAuthorization<TEntity>
        where TEntity : class
    {
        /// <summary>
        /// Checks to see if a change can be made.
        /// </summary>
        /// <param name="entry">The entry of what is changing.</param>
        /// <returns>True if it can be saved, otherwise false.</returns>
        bool CanSave(EntityEntry<TEntity> entry);
    }
}
