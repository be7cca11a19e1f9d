namespace Platform.MessageBus.Enums
{
    /// <summary>
    /// Defines possible message types
    /// </summary>
    public enum MessageType
    {
        /// <summary>
        /// Invalid message
        /// </summary>
        None,

        /// <summary>
        /// Means the sender sends a notification
        /// </summary>
        Command,

        /// <summary>
        /// Means the sender requests a response message from the receiver
        /// </summary>
        Request,

        /// <summary>
        /// Means the sender sends a response message to the receiver for correlation with a request/subscription.
        /// </summary>
        Response,

        /// <summary>
        /// Means the sender sends an update for its state to the receiver
        /// </summary>
        Event
    }
}
