/*
 * Tagged batch of entity arrays split into create, update and delete sets; TEntity must be a
 * reference type.
 */
namespace Platform.MessageBus.Rest {
    public class MessageBusEntityUpdateCollection<TEntity> : IObjectWithTag where TEntity : class {
        public TEntity[] Create { get; set; }

        public TEntity[] Update { get; set; }

        public TEntity[] Delete { get; set; }

        public string Tag { get; set; }
    }
}
