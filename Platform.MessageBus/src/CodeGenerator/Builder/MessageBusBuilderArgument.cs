/*
 * Plain holder for an argument's Name and Type strings, both freely settable.
 */
namespace Platform.MessageBus.CodeGenerator.Builder
{
    public class MessageBusBuilderArgument
    {
        public string Name { get; set; }

        public string Type { get; set; }
    }
}
