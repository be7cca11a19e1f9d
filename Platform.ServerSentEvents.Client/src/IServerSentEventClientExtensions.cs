/*
 * Returns each distinct Servers entry found across proxy subscriptions on the client's connected
 * connections.
 */
using System.Linq;

namespace Platform.ServerSentEvents
{
    public static class IServerSentEventClientExtensions
    {
        /// <summary>
        /// Disconnected connections are skipped, so no connections yields an empty array.
        /// </summary>
        public static string[] GetConnectedServers(this IServerSentEventClient server)
            => server.GetConnections().Where(c => c.IsConnected)
                .SelectMany(c => c.ProxySubscriptions.SelectMany(s => s.Servers))
                .Distinct()
                .ToArray();
    }
}
