namespace Platform.MessageBus.Models
{
    using System.Diagnostics;
    using Platform.MessageBus;


    /// <summary>
    /// A messagebus transport and its registered hosts.
    /// </summary>
    [DebuggerDisplay("Transport = {Transport.GetType().Name}")]
    public class TransportRegistrations
    {
        /// <summary>
        /// Null until the transport has registered hosts.
        /// </summary>
        public IMessageBusTransport Transport { get; set; }
        public HostRegistration[] Registrations { get; set; }
    }
}
