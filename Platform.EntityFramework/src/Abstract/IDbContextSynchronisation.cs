/*
 * Declares a three-step sync exchange. A request of EntitySyncState entries is built for a remote
 * origin. A caller-supplied EntitySyncData response is filled from that request and returned. The
 * response is then processed against the same request.
 */
using Platform.EntityFramework.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.EntityFramework.Abstract;

public interface IDbContextSynchronisation {
    Task<EntitySyncState[]> CreateSyncRequestAsync(string remoteOrigin, CancellationToken cancellationToken);

    Task<TResponse> CreateSyncResponseAsync<TResponse>(EntitySyncState[] request, TResponse response, CancellationToken cancellationToken) where TResponse : EntitySyncData;

    Task ProcessSyncResponseAsync(string remoteOrigin, EntitySyncState[] request, EntitySyncData response, CancellationToken cancellationToken);
}
