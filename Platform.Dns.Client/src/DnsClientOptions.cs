/*
 * Client settings; RequestTimeout is kept as text, defaulting to "30s".
 */
namespace Platform.Dns.Client;
 
public class DnsClientOptions
{
  public string RequestTimeout { get; set; } = "30s";
}
