namespace Platform.MessageBus.CodeGen
{
    /// <summary>
    /// The request sent when a subscription is opened or closed; the Subscribe and LoadInitialData
    /// flags decide what the remote side does.
    /// </summary>
    public class MessageBusSubscriptionRequest
    {
        /// <summary>
        /// Create an instance
        /// </summary>
        public MessageBusSubscriptionRequest()
        {
        }

        /// <summary>
        /// Create an instance with tag filter set
        /// </summary>
        public MessageBusSubscriptionRequest(params string[] tag)
        {
            // Tag matching ignores case; a null or empty array means no tag filter.
            Tags = tag;
        }

        /// <summary>
        /// The subscription key
        /// </summary>
        public string? SubscriptionKey { get; set; }

        /// <summary>
        /// Whether to subscribe
        /// </summary>
        public bool Subscribe { get; set; }

        /// <summary>
        /// Whether to receive available data
        /// </summary>
        public bool LoadInitialData { get; set; }

        /// <summary>
        /// Tag used for subscription filtering.
        /// </summary>
        public string[]? Tags { get; set; }

        /// <summary>
        /// Origin patterns used for subscription filtering.
        /// </summary>
        public string[]? Origins { get; set; }
    }
}
