namespace Platform.Dns.Client.Options
{
    [Platform.DependencyInjection.OptionsRegistration("dns:client")]
    public class DnsClientOptions
    {
        /// <summary>
        /// Kept as text with a thirty-second default; nothing here parses it.
        /// </summary>
        public string RequestTimeout { get; set; } = "30s";

        /// <summary>
        /// Servers ("address:port") asked in place of the interfaces' name servers and the mDNS group;
        /// empty asks those.
        /// </summary>
        public List<string> Servers { get; set; } = new();
    }
}
