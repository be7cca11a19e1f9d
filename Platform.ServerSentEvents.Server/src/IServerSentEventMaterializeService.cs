/*
 * Public contract that serializes event data for one subscription into a byte MemoryBuffer, in
 * async and sync forms that also take a context object.
 */
using System.Threading;
using System.Threading.Tasks;

using Platform.Memory;
using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents;

public interface IServerSentEventMaterializeService
{
    Task<MemoryBuffer<byte>> SerializeAsync(ServerSentEventSubscription subscription, object data, object context, CancellationToken cancellationToken);
    MemoryBuffer<byte> Serialize(ServerSentEventSubscription subscription, object data, object context);
}
