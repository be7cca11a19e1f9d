/*
 * Tagged payload holding a single entity item together with its tag string.
 */
#pragma warning disable CA1506

namespace Platform.MessageBus.Rest {
    public class MessageBusEntityDeleteIfExists<TEntity> : IObjectWithTag {
        public TEntity Item { get; set; }

        public string Tag { get; set; }
    }
}
