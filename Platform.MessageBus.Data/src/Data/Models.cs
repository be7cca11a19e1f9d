/*
 * Property-only data carriers with no logic of their own: an entity paired with a flag, an entity
 * array with two counts, and a set of query options.
 */
namespace Platform.MessageBus.Data
{
    public class MessageBusDataCreateResult<TEntity>
    {
        public bool IsNew { get; set; }
        public TEntity Entity { get; set; }
    }

    public class MessageBusDataResults<TEntity>
    {
        public int TotalCount { get; set; }
        public int FilterCount { get; set; }
        public TEntity[] Entities { get; set; }
    }

    public class MessageBusDataSelection
    {
        public string Where { get; set; }
        public string[] Order { get; set; }
        public string[] Include { get; set; }
        /// <summary>
        /// Nullable, so callers can leave either paging value unset.
        /// </summary>
        public int? Skip { get; set; }
        public int? Take { get; set; }
    }
}
