/*
 * DNS record classes with their wire values; ANY (255) matches every class.
 */
namespace Platform.Dns
{
    public enum DnsRecordClass
    {
        IN = 1,
        CS = 2,
        CH = 3,
        HS = 4,
        ANY = 255
    }
}
