/*
 * Public hook for checking a server subscription before the connection uses it.
 */
using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents;

public interface IServerSentEventSubscriptionValidation
{
    void ValidateSubscription(ServerSentEventServerSubscription subscription);
}
