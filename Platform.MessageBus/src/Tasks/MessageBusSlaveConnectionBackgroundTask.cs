using Platform.MessageBus.Models;

namespace Platform.MessageBus.Tasks;

public abstract class MessageBusSlaveConnectionBackgroundTask : MessageBusConnectionBackgroundTask
{
    /// <summary>
    /// Slaves pick their host through GetCheapestMasterRegistation, using HostnamePattern and
    /// TopicName.
    /// </summary>
    protected override HostRegistration? GetConnectedRegistration(IEnumerable<TransportRegistrations> source) => 
        source.GetCheapestMasterRegistation(HostnamePattern, TopicName);
}
