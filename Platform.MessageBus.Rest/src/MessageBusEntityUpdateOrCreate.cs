/*
 * Tagged payload holding one entity item to update or create.
 */
namespace Platform.MessageBus.Rest {
    public class MessageBusEntityUpdateOrCreate<TEntity> : IObjectWithTag {
        public TEntity Item { get; set; }

        public string Tag { get; set; }
    }
}
