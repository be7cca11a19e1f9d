/*
 * Tagged payload pairing a Where filter string with one entity item and a tag.
 */
#pragma warning disable CA1506

namespace Platform.MessageBus.Rest {
    public class MessageBusEntityGetOrCreate<TEntity> : IObjectWithTag {
        public string Where { get; set; }

        public TEntity Item { get; set; }

        public string Tag { get; set; }
    }
}
