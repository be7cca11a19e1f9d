/*
 * Plain data holder for a bus description: a name, its ordinary topics and its data topics.
 */
using System.Collections.Generic;

namespace Platform.MessageBus.CodeGenerator
{
    public class MessageBusBuilderInfo
    {
        public string Name { get; set; }
        public ICollection<MessageBusBuilderTopic> Topics { get; set; }
        public ICollection<MessageBusBuilderDataTopic> DataTopics { get; set; }
    }
}
