using Platform.DependencyInjection;

namespace Platform.Dns.Client
{
    /// <summary>
    /// The generated ConfigureServices registers the DnsClient of Platform.Dns.Client.Services as the
    /// IDnsClient singleton from its attribute; one instance serves every resolver for the
    /// container's lifetime, so it must tolerate concurrent use.
    /// </summary>
    [GenerateRegistrations(false)]
    public static partial class Module
    {
    }
}
