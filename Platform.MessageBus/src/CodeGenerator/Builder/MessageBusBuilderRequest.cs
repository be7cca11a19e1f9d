/*
 * Empty subclass of MessageBusBuilderSubject that adds no members to it.
 */
namespace Platform.MessageBus.CodeGenerator.Builder
{
    public class MessageBusBuilderRequest : MessageBusBuilderSubject
    {
    }
}
