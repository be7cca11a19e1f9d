/*
 * Pairs an optional change state with an entity typed only as object.
 */
#pragma warning disable CA1056, CA1819

namespace Platform.MessageBus.Rest {
    public class MessageBusRestChangeItem {
        public MessageBusEntityState? State { get; set; }

        public object Entity { get; set; }
    }
}
