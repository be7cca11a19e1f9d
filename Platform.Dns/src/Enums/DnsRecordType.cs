namespace Platform.Dns.Enums
{
    /// <summary>
    /// The DNS record types that have a record class here, with their wire type codes.
    /// </summary>
    public enum DnsRecordType
    {
        A = 1,
        PTR = 12,
        TXT = 16,
        AAAA = 28,
        SRV = 33,
        NSEC = 47
    }
}
