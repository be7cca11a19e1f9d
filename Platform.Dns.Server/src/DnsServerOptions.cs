using Platform.DependencyInjection;

namespace Platform.Dns.Server;

/// <summary>
/// The DNS server's settings, bound from the "dns:server" section.
/// </summary>
[OptionsRegistration("dns:server")]
public class DnsServerOptions
{
    /// <summary>
    /// Listener entries "udp|tcp|mc:address|*|localhost:port".
    /// </summary>
    public List<string> Addresses { get; set; } = new();

    public string? HostName { get; set; }

    public string? Domain { get; set; }

    /// <summary>
    /// Record lines "name TYPE CLASS TTL data", with {address}, {hostname} and {domain} filled in per listener.
    /// </summary>
    public Dictionary<string, string> Records { get; set; } = new();
}
