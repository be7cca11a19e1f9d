/*
 * Holds an array of transport names, each a host and instance pair.
 */
namespace Platform.MessageBus.Models
{
    public class UnregisterMessage
    {
        public MessageBusTransportName[] Names { get; set; }
    }
}
