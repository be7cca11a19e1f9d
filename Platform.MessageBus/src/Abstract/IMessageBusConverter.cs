/*
 * Encodes a header plus optional content into one string and back, and turns typed content into
 * strings and back.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Abstract {
    public interface IMessageBusConverter {

        string EncodeMessage(MessageHeader header, string content = null);
        MessageHeader DecodeMessage(string message, out string content);

        string EncodeContent<T>(T content);
        T DecodeContent<T>(string content);
    }
}
