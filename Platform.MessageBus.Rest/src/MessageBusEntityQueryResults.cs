/*
 * Query result holding the returned entities plus total and filtered counts.
 */
namespace Platform.MessageBus.Rest {
    public class MessageBusEntityQueryResults<TEntity> {
        public int TotalCount { get; set; }

        public int FilterCount { get; set; }

        public TEntity[] Entities { get; set; }
    }
}
