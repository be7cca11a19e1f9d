namespace Platform.MessageBus.Data {
    using Microsoft.EntityFrameworkCore;

    /// <summary>
    /// Represents a data context entity change notification.
    /// </summary>
    public class ChangeNotification<TEntity> where TEntity : class {
        /// <summary>
        /// Gets or sets the data change tag.
        /// </summary>
        /// <value>Data changes tag.</value>
        public string Tag { get; set; }

        /// <summary>
        /// Gets or sets the data changes notifications.
        /// </summary>
        /// <value>Notifications data context changes.</value>
        public ChangeNotificationItem<TEntity>[] Notifications { get; set; }
    }

    /// <summary>
    /// Represents a data change item.
    /// </summary>
    public class ChangeNotificationItem<TEntity> where TEntity : class {
        /// <summary>
        /// Gets or sets the entity state.
        /// </summary>
        /// <value>Tracked entity state.</value>
        public EntityState State { get; set; }

        /// <summary>
        /// Gets or sets the entity instance.
        /// </summary>
        /// <value>Entity instance.</value>
        public TEntity Entity { get; set; }
    }
}
