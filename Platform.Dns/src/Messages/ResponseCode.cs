/*
 * DNS response codes, carried in the low four bits of the header flags.
 */
namespace Platform.Dns.Enums
{
    public enum ResponseCode
    {
        NoError = 0,
        FormatError = 1,
        ServerFailure = 2,
        NameError = 3,
        NotImplemented = 4,
        Refused = 5,
        YXDomain = 6,
        YXRRSet = 7,
        NXRRSet = 8,
        NotAuthorized = 9,
        NotZone = 10,
        DSOTypeNI = 11
    }
}
