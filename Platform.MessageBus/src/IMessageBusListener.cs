namespace Platform.MessageBus
{
    /// <summary>
    /// Base interface to a service bus listener
    /// </summary>
    public interface IMessageBusListener
    {
        /// <summary>
        /// Start listening on the given addresses and waits until <see cref="CancellationToken"/> is cancelled
        /// </summary>
        /// <param name="addresses">The address to listen on</param>
        /// <param name="cost">Optional costs induced by this host</param>
        Task ListenAsync(IMessageBus bus, string[] addresses, double? cost, CancellationToken cancellationToken);

        /// <summary>
        /// Returns when the listener has finished its responsibilities (most likely after <see cref="CancellationToken">cancellation</see>)
        /// </summary>
        Task WaitUntilFinishedAsync();
    }
}
