/*
 * NSEC records get their own type but keep no record data.
 */
namespace Platform.Dns.Messages
{
    public class DnsRecordNSEC : DnsRecord
    {
    }
}
