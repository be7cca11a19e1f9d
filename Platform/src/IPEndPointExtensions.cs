using System.Net;
using System.Text.RegularExpressions;

namespace Platform;

/// <summary>
/// The ip end point extensions.
/// </summary>
public static class IPEndPointExtensions
{

    /// <summary>
    /// The to ip end point.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <returns>
    /// The <see cref="IPEndPoint"/>.
    /// </returns>
    public static IPEndPoint ToIPEndPoint(this string source) => source.ToIPEndPoint(null);
#nullable enable
    /// <summary>
    /// The to ip end point.
    /// </summary>
    /// <param name="source">
    /// The source.
    /// </param>
    /// <param name="endpoint">
    /// The endpoint.
    /// </param>
    /// <returns>
    /// The <see cref="IPEndPoint"/>.
    /// </returns>
    public static IPEndPoint? ToIPEndPoint(this string source, IPEndPoint? endpoint)
    {
        if (source == null || source.Length == 0)
        {
            return endpoint;
        }

        // IPv6 text contains colons, so it gives more than two parts here and falls back to the
        // endpoint argument. Only IPv4 or IPv4:port gets past this check.
        var ipport = source.Split(':');
        if (ipport.Length < 1 || ipport.Length > 2)
        {
            return endpoint;
        }

        var address = ipport[0].Trim().ToIPAddress();
        if (address == null)
        {
            return endpoint;
        }

        // With no port in the text, the fallback endpoint's port is used. With neither, the result
        // is the fallback.
        int? port = endpoint?.Port;
        if (ipport.Length == 2)
        {
            port = ipport[1].Trim().ToInt32(10);
        }

        if (!port.HasValue)
        {
            return endpoint;
        }

        return new IPEndPoint(address, port.Value);
    }

    /// <summary>
    /// The to ip end points async.
    /// </summary>
    /// <param name="sources">
    /// The sources.
    /// </param>
    /// <param name="scheme">
    /// The scheme.
    /// </param>
    /// <param name="defaultport">
    /// The defaultport.
    /// </param>
    /// <param name="cancellationToken">
    /// The cancellation token.
    /// </param>
    /// <returns>
    /// The <see cref="Task"/>.
    /// </returns>
    public static async Task<IPEndPoint[]> ToIPEndPointsAsync(this string[] sources, string scheme, int defaultport, CancellationToken cancellationToken)
    {
        var endpoints = new List<IPEndPoint>();
        // The scheme is inserted into the pattern without escaping. Group 1 is the host, either
        // bracketed or free of colons and brackets. Group 4 is ":port".
        var regex = new Regex("^" + scheme + "://((\\[[^\\]]+\\])|([^\\[\\]:]+))(:\\d+)?");
        var fallbackport = defaultport;
        foreach (var source in sources)
        {
            var match = regex.Match(source);
            if (match.Success)
            {
                // A parsed port overwrites defaultport for this source only; a source without a
                // port of its own gets the caller's default port.
                defaultport = string.IsNullOrEmpty(match.Groups[4].Value) ? fallbackport : int.Parse(match.Groups[4].Value.Substring(1));
                var host = match.Groups[1].Value;
                // "+" expands to all local host addresses plus both loopbacks; "*" gives only the
                // host addresses.
                if (host == "+")
                {
                    foreach (var ip in (await Dns.GetHostEntryAsync(Dns.GetHostName())).AddressList)
                    {
                        endpoints.Add(new IPEndPoint(ip, defaultport));
                    }

                    endpoints.Add(new IPEndPoint(IPAddress.Loopback, defaultport));
                    endpoints.Add(new IPEndPoint(IPAddress.IPv6Loopback, defaultport));
                }
                else if (host == "*")
                {
                    foreach (var ipAddress in (await Dns.GetHostEntryAsync(Dns.GetHostName())).AddressList)
                    {
                        endpoints.Add(new IPEndPoint(ipAddress, defaultport));
                    }
                }
                else if (host.StartsWith("[") && host.EndsWith("]") && IPAddress.TryParse(host.Substring(1, host.Length - 2), out var address))
                {
                    endpoints.Add(new IPEndPoint(address, defaultport));
                }
                else if (IPAddress.TryParse(host, out address))
                {
                    endpoints.Add(new IPEndPoint(address, defaultport));
                }
                else
                {
                    // Any other host is resolved through DNS. A lookup failure throws and aborts
                    // the whole batch.
                    foreach (var ipAddress in (await Dns.GetHostEntryAsync(host)).AddressList)
                    {
                        endpoints.Add(new IPEndPoint(ipAddress, defaultport));
                    }
                }
            }
        }

        // Duplicates from overlapping sources are removed by address and port, keeping the first
        // occurrence.
        return endpoints.Distinct(new IPEndPointEqualityComparer()).ToArray();
    }

    /// <summary>
    /// The i p endpoint equality comparer.
    /// </summary>
    private class IPEndPointEqualityComparer : IEqualityComparer<IPEndPoint>
    {

        /// <inheritdoc/>
        public bool Equals(IPEndPoint x, IPEndPoint y) => x.Address.Equals(y.Address) && x.Port == y.Port;

        /// <inheritdoc/>
        public int GetHashCode(IPEndPoint obj) => obj.GetHashCode();
    }
}
