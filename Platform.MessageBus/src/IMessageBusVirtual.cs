/*
 * Declares one transport lookup taking a selector and a creator.
 */
namespace Platform.MessageBus
{
    public interface IMessageBusVirtual
    {
        IMessageBusTransport GetOrCreateTransport(Func<IMessageBusTransport, bool> selector, Func<IMessageBusTransport> creator);
    }
}
