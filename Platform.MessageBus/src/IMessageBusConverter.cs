using Platform.MessageBus.Models;

namespace Platform.MessageBus
{
    /// <summary>
    /// Defines a converter abstraction for converting messages on network level
    /// </summary>
    public interface IMessageBusConverter
    {
        /// <summary>
        /// Encodes the message for network level
        /// </summary>
        string EncodeMessage(MessageHeader header, string? content = null);

        /// <summary>
        /// Decodes the message from network level
        /// </summary>
        MessageHeader DecodeMessage(string message, out string content);

        /// <summary>
        /// Encodes as string
        /// </summary>
        string EncodeContent<T>(T? content);

        /// <summary>
        /// Decodes the string to object
        /// </summary>
        T? DecodeContent<T>(string? content);
    }
}
