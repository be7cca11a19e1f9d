/*
 * Lists the message kinds, and None is the default zero value.
 */
namespace Platform.MessageBus
{
    public enum MessageType
    {
        None,
        Command,
        Request,
        Response,
        Event
    }
}
