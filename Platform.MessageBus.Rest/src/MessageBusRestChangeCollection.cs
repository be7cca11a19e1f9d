/*
 * Tagged change batch carrying an origin string and an array of change items.
 */
#pragma warning disable CA1056

using Platform.MessageBus.CodeGen;

namespace Platform.MessageBus.Rest {
    public class MessageBusRestChangeCollection : IObjectWithTag, IObjectWithOrigin {
        public string Tag { get; set; }

        public string Origin { get; set; }

        public MessageBusRestChangeItem[] Changes { get; set; }
    }
}
