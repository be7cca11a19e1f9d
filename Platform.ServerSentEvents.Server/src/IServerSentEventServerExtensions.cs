/*
 * Flattens a server's connections into a single array of client strings.
 */
using System.Linq;
using System.Text.Json;
using Platform.Net;
using Platform.Memory;
using Platform.ServerSentEvents.Serialization;
using Platform.ServerSentEvents.Middleware;

namespace Platform.ServerSentEvents
{
	public static class IServerSentEventServerExtensions
	{
		/// <summary>
		/// Walks each connection and then each of its subscriptions, concatenating their Clients. A
		/// client on two subscriptions appears twice, and a server with no connections gives an
		/// empty array.
		/// </summary>
		public static string[] GetConnectedClients(this IServerSentEventServer server)
		{
			return server.GetConnections().SelectMany(c => c.GetSubscriptions().SelectMany(s => s.Clients)).ToArray();
		}
	}
}
