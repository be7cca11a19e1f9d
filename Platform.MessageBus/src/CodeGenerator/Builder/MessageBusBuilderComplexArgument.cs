/*
 * Internal class with no members of its own, usable only inside this assembly.
 */
namespace Platform.MessageBus.CodeGenerator.Builder
{
    internal class MessageBusBuilderComplexArgument
    {
    }
}
