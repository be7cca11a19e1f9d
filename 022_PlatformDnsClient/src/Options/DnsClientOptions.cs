namespace Platform.Dns.Client.Options
{
    public class DnsClientOptions
    {
        /// <summary>
        /// Kept as text with a thirty-second default; nothing here parses it.
        /// </summary>
        public string RequestTimeout { get; set; } = "30s";
    }
}
