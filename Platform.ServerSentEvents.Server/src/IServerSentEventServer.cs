/*
 * Contract for a Server-Sent Events server that exposes its name and current connections and
 * raises ConnectionsChanged with a connection array. It accepts typed event data through SendEvent
 * or SendEventAsync, or ready-made bytes for one connection and subscription through Schedule. The
 * four default methods forward to the full overloads with a null name and a null context.
 */
using System.Threading;
using System.Threading.Tasks;
using Platform.Events;
using Platform.Memory;
using Platform.ServerSentEvents.Models;

namespace Platform.ServerSentEvents
{
	public interface IServerSentEventServer
	{
		string Name { get; }

		event AsyncEventHandler<IServerSentEventServerConnection[]> ConnectionsChanged;

		IServerSentEventServerConnection[] GetConnections();
		/// <summary>
		/// Targets one subscription on one connection by their ids, with data already encoded as
		/// bytes, unlike SendEvent, which takes an object and an optional name.
		/// </summary>
		void Schedule(string connectionId, string subscriptionId, MemoryBuffer<byte> data);
		void SendEvent<TEventData>(TEventData data, string name, object context) where TEventData : class;
		Task SendEventAsync<TEventData>(TEventData data, string name, object context, CancellationToken cancellationToken) where TEventData : class;
		void SetProxySubscriptions(ServerSentEventProxySubscription[] subscriptions);

		public void SendEvent<TEventData>(TEventData data) where TEventData : class
			=> this.SendEvent(data, default(string), default);
		public void SendEvent<TEventData>(TEventData data, string name) where TEventData : class
			=> this.SendEvent(data, name, default);
		public Task SendEventAsync<TEventData>(TEventData data, CancellationToken cancellationToken) where TEventData : class
			=> this.SendEventAsync(data, default, default, cancellationToken);
		public Task SendEventAsync<TEventData>(TEventData data, string name, CancellationToken cancellationToken) where TEventData : class
			=> this.SendEventAsync(data, name, default, cancellationToken);
	}
}
