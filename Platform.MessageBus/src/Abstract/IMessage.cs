/*
 * Contract for a message carrying a header and untyped content.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Abstract {
    public interface IMessage {

        MessageHeader Header { get; set; }
        void SetContent(object data);
        object GetContent();
    }
}
