using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    /// <summary>
    /// Marks the service as an incoming data handler
    /// </summary>
    public interface IMessageBusSubjectHandler
    {
        /// <summary>
        /// The message being handled, set by the factory when the handler is created for a request.
        /// </summary>
        IncomingMessage? Message { get; set; }
    }
}
