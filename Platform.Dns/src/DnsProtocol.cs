/*
 * Transport choices for DNS traffic: unicast UDP, TCP or multicast.
 */
namespace Platform.Dns.Enums
{
    public enum DnsProtocol
    {
        Udp,
        Tcp,
        Multicast
    }
}
