/*
 * Internal async handler signature taking a DnsContext and a cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;

namespace Platform.Dns.Client;

internal delegate Task ResponseCallback(DnsContext context, CancellationToken cancellationToken);
