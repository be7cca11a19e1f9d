/*
 * Handler shape exposing the incoming message and transport host as settable properties.
 */
using Platform.MessageBus.Models;

namespace Platform.MessageBus.Abstract {
    public interface IMessageBusSubjectHandler {

        IncomingMessage Message { get; set; }
        IMessageBusTransportHost MessageBus { get; set; }

    }
}
