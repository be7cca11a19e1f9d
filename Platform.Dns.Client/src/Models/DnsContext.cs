/*
 * Holds one DNS exchange: the request, its optional response, and the local and remote endpoints.
 */
using Platform.Dns.Messages;
using System.Net;

namespace Platform.Dns.Client.Models
{
    public class DnsContext
    {
        public DnsMessage Request { get; set; }
        public DnsMessage? Response { get; set; }
        public IPEndPoint? LocalEndpoint { get; set; }
        public IPEndPoint? RemoteEndpoint { get; set; }
    }
}
