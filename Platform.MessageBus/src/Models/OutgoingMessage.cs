/*
 * Pairs an outgoing message with a request message inside an ObservableAsyncArgument.
 */
using Platform.Services;

namespace Platform.MessageBus.Models
{
    public class OutgoingMessage: ObservableAsyncArgument
    {
        public IMessage Message { get; set; }
        public IMessage Request { get; set; }
    }

}
