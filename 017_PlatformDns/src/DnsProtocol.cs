namespace Platform.Dns
{
    public enum DnsProtocol
    {
        Udp,
        Tcp,
        Multicast
    }
}
