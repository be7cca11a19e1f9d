/*
 * Defines an asynchronous handler that receives a DnsContext and a cancellation token.
 */
using Platform.Dns.Client.Models;
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Dns.Client.Services;
internal delegate Task ResponseCallback(DnsContext context, CancellationToken cancellationToken);
