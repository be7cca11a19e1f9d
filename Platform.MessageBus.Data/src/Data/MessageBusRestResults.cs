/*
 * Result of a Get query: two counts plus the returned entity array.
 */
namespace Platform.MessageBus.Data
{
    public class MessageBusRestResults<TEntity>
    {
        public int TotalCount { get; set; }

        public int FilterCount { get; set; }

        public TEntity[] Entities { get; set; }
    }
}
