namespace Platform.MessageBus
{
    /// <summary>
    /// Defines methods that can be called on the master side of a topic.
    /// </summary>
    public interface IMessageBusTopicMaster
    {
        /// <summary>
        /// The service bus instance this client belongs to
        /// </summary>
        IMessageBus MessageBus { get; }

        /// <summary>
        /// Creates an independent call on the same topic
        /// </summary>
        IMessageBusTopicMaster Clone();
 
        /// <summary>
        /// Requests a command operation without data input. Does not wait for the result.
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task SendCommandAsync(string subject, CancellationToken cancellationToken);

        /// <summary>
        /// Requests a command operation with passed data input. Does not wait for the result.
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="content">The request data</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task SendCommandAsync<T>(string subject, T content, CancellationToken cancellationToken);

        /// <summary>
        /// Requests response from remote side without input data. Waits for result.
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task GetResponseAsync(string subject, CancellationToken cancellationToken);

        /// <summary>
        /// Requests response from remote side without input data. Waits for result.
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task<R> GetResponseAsync<R>(string subject, CancellationToken cancellationToken);

        /// <summary>
        /// Requests response from remote side with input data. Waits for result.
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="content">The request data</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task GetResponseAsync<T>(string subject, T content, CancellationToken cancellationToken);

        /// <summary>
        /// Requests response from remote side with input data. Waits for result.
        /// </summary>
        /// <param name="subject">The name of the operation/subject</param>
        /// <param name="content">The request data</param>
        /// <param name="cancellationToken">A token to cancel the request</param>
        Task<R> GetResponseAsync<T, R>(string subject, T content, CancellationToken cancellationToken);
    }
}
