/*
 * Keeps ConnectedHostname in step with the registration a subclass picks: each check filters to
 * registrations that have a transport, and a hostname that is not IsLike the stored one goes to
 * the subclass handler.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Tasks;

public abstract class MessageBusConnectionBackgroundTask : MessageBusConnectionsBackgroundTask
{
    public String? ConnectedHostname { get; private set; }

    protected String HostnamePattern { get; set; }

    protected override async Task OnConnectionsChangedAsync(CancellationToken cancellationToken)
    {
        var registration = GetConnectedRegistration(MessageBus.GetRegistrations()
            .Where(r => r.Transport != null));

        var oldHostname = ConnectedHostname;

        var newHostName = registration?.HostFullName;

        if (!newHostName.IsLike(oldHostname))
        {
            // The hostname is stored only on success; a false result keeps the old value, so the
            // next check sees the difference again and retries.
            if (await OnConnectionChangedAsync(oldHostname, newHostName, cancellationToken))
                ConnectedHostname = newHostName;
        }
    }

    protected abstract HostRegistration? GetConnectedRegistration(IEnumerable<TransportRegistrations> source);

    protected abstract Task<Boolean> OnConnectionChangedAsync(String? oldHostname, String? newHostname, CancellationToken cancellationToken);
}
