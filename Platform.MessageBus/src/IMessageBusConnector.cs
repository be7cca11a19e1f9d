namespace Platform.MessageBus
{
    /// <summary>
    /// Represents a service bus connector
    /// </summary>
    public interface IMessageBusConnector
    {
        /// <summary>
        /// Connects the service bus instance to a peer
        /// </summary>
        /// <param name="name">Optional peer name</param>
        /// <param name="cost">Optional host costs</param>
        Task<IMessageBusTransport> ConnectAsync(IMessageBus bus, string address, string? name, double? cost, CancellationToken cancellationToken);

        /// <summary>
        /// Returns when the connector has finished its responsibilities (most likely after <see cref="CancellationToken">cancellation</see>)
        /// </summary>
        Task WaitUntilFinishedAsync();
    }
}
