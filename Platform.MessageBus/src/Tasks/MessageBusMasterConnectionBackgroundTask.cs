/*
 * Master side of a connection task: the connected registration is the cheapest slave registration
 * matching HostnamePattern and TopicName.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Tasks;

public abstract class MessageBusMasterConnectionBackgroundTask : MessageBusConnectionBackgroundTask
{
    protected override HostRegistration? GetConnectedRegistration(IEnumerable<TransportRegistrations> source) => 
        source.GetCheapestSlaveRegistation(HostnamePattern, TopicName);
}
