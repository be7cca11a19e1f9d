/*
 * Pairs a transport with the To array of destinations for it.
 */
namespace Platform.MessageBus.Models
{
    public class TransportDestinations
    {
        public IMessageBusTransport Transport { get;  set; }
        public string[] To { get; set; }

    }
}
