namespace Platform.MessageBus
{
    /// <summary>
    /// Defines methods that can be called on the slave side of a topic.
    /// </summary>
    public interface IMessageBusTopicSlave
    {
        /// <summary>
        /// The service bus instance this service belongs to
        /// </summary>
        IMessageBus MessageBus { get; }

        /// <summary>
        /// Creates an independent instance on the same topic that copies the receiver list.
        /// </summary>
        IMessageBusTopicSlave Clone();

        /// <summary>
        /// Request to send a notification without data input. 
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task SendNotificationAsync(string subject, CancellationToken cancellationToken);

        /// <summary>
        /// Request to send a notification with data input. 
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="content">The request data</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task SendNotificationAsync<T>(string subject, T content, CancellationToken cancellationToken);
    }
}
