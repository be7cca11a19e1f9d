/*
 * Client contract for resolving a service name over a chosen protocol within a time span, giving
 * either URL strings or IP endpoints.
 */
using Platform.Dns.Enums;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System;
using System.Net;

namespace Platform.Dns
{
    public interface IDnsClient
    {
        Task<IEnumerable<string>> ResolveServiceUrlsAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken);
        
        Task<IEnumerable<IPEndPoint>> ResolveServiceEndpointsAsync(string name, DnsProtocol protocol, TimeSpan duration, CancellationToken cancellationToken);
    }
}
