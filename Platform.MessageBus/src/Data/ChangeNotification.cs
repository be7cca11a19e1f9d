using Microsoft.EntityFrameworkCore;

namespace Platform.MessageBus.Data
{
    /// <summary>
    /// Message that notify system about change (one only) in db
    /// </summary>
    public class ChangeNotification<TEntity> where TEntity : class
    {
        /// <summary>
        /// State of entity e.g. Added, Modified, Deleted.
        /// </summary>
        public EntityState State { get; set; }
        /// <summary>
        /// Db entity that contains for all properties content after modification/addition or before binary detetion operation.
        /// </summary>
        public TEntity Entity { get; set; }
    }
}
