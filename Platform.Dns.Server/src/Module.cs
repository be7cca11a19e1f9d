using Platform.DependencyInjection;

namespace Platform.Dns.Server;

/// <summary>
/// The generated ConfigureServices binds DnsServerOptions to the "dns:server" section and registers
/// the DnsServer background task.
/// </summary>
[GenerateRegistrations(false)]
public static partial class Module
{
}
