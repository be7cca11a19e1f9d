/*
 * Empty subclass of MessageBusBuilderArgument that inherits only its Name and Type.
 */
namespace Platform.MessageBus.CodeGenerator.Builder
{
    public class MessageBuilderSimpleArgument : MessageBusBuilderArgument
    {
    }
}
