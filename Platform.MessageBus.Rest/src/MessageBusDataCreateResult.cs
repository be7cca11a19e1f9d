/*
 * Result pair telling whether the returned entity was newly created.
 */
namespace Platform.MessageBus.Rest {
    public class MessageBusDataCreateResult<TEntity> {
        public bool IsNew { get; set; }

        public TEntity Entity { get; set; }
    }
}
