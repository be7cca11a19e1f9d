namespace Platform.MessageBus.Data
{
    /// <summary>
    /// Message that notify system about many changes in db 
    /// </summary>
    public class ChangeNotificationCollection<TEntity> where TEntity : class
    {
        /// <summary>
        /// User defined value to identity operation, not used by system right now
        /// </summary>
        public string Tag { get; set; }
        /// <summary>
        /// Contains multiple ChangeNotification objects
        /// </summary>
        public ChangeNotification<TEntity>[] Notifications { get; set; }
    }
}
