/*
 * Settable description of one topic; the name helpers read only IsData, DataType and
 * InterfaceType, choosing data or interface naming by IsData.
 */
using System;

namespace Platform.MessageBus.CodeGenerator
{
    public class MessageBusTopicInfo
    {
        public string BusName { get; set; }

        public Type InterfaceType { get; set; }

        public Type ContextType { get; set; }

        public Type DataType { get; set; }

        public bool IsData { get; set; }

        public bool IsInMemory { get; set; }

        public bool IsClient { get; set; }

        public bool IsServer { get; set; }
    }
}
