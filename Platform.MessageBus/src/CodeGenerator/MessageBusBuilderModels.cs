/*
 * Plain data models for a bus description: topics flagged as client, server or both hold subjects,
 * with commands and events as empty subclasses, while data topics carry only a name.
 */
using System.Collections.Generic;

namespace Platform.MessageBus.CodeGenerator
{
    public class MessageBusBuilderCommand : MessageBusBuilderSubject
    {

    }

    public class MessageBusBuilderDataTopic
    {
        public string Name { get; set; }
    }

    public class MessageBusBuilderEvent : MessageBusBuilderSubject
    {

    }

    public class MessageBusBuilderSubject
    {
        public string Name { get; set; }
    }

    public class MessageBusBuilderTopic
    {
        public string Name { get; set; }
        public bool IsClient { get; set; }
        public bool IsServer { get; set; }
        /// <summary>
        /// No initializer, so this stays null until it is assigned.
        /// </summary>
        public ICollection<MessageBusBuilderSubject> Topics { get; set; }
    }
}
