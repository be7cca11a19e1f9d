/*
 * Declares an entity sync contract over a DatabaseContext: build state requests for an origin,
 * answer given states with sync data, and process a response together with its request states.
 */
using Platform.EntityFramework.Implementation;
using Platform.EntityFramework.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Abstract
{
    public interface IEntitySyncService
    {
        Task<EntitySyncState[]> CreateSyncRequestAsync(DatabaseContext context, string origin, CancellationToken cancellationToken);
        /// <summary>
        /// TResult must be an EntitySyncData type with a parameterless constructor.
        /// </summary>
        Task<TResult> CreateSyncResponseAsync<TResult>(DatabaseContext context, EntitySyncState[] info, CancellationToken cancellationToken) where TResult : EntitySyncData, new();
        Task ProcessSyncResponseAsync(DatabaseContext context, string origin, EntitySyncState[] request, EntitySyncData response, CancellationToken cancellationToken);
    }
}
