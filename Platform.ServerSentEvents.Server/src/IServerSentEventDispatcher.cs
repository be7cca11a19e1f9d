/*
 * Contract for running a listening loop on an open connection and for replacing subscriptions by
 * connection id.
 */
using System.Threading.Tasks;

using Platform.ServerSentEvents.Models;
#nullable enable

namespace Platform.ServerSentEvents;

internal interface IServerSentEventDispatcher
{
    Task ListenAsync(ServerSentEventConnection connection);
    void UpdateSubscriptions(string connectionId, ServerSentEventSubscription[] subscriptions);
}
