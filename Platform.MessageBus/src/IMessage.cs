using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    /// <summary>
    /// Represents the request send over the network
    /// </summary>
    public interface IMessage
    {
        /// <summary>
        /// Routing data sent with the content: topic, subject, sender, receivers and message type.
        /// </summary>
        MessageHeader Header { get; set; }

        /// <summary>
        /// Sets the content of the message to be transported
        /// </summary>
        void SetContent(object data);

        /// <summary>
        /// Retrieves the content that was transported
        /// </summary>
        object GetContent();
    }
}
