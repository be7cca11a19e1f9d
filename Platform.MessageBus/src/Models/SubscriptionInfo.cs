/*
 * Describes one subscription: its host, topic, subject, key and attached data.
 */
namespace Platform.MessageBus.Models
{
    public class SubscriptionInfo
    {
        public string HostFullName { get; set; }
        public string TopicName { get; set; }
        public string SubjectName { get; set; }
        public string SubscriptionKey { get; set; }
        public object Data { get; set; }
        /// <summary>
        /// Returns null when Data is null or is not a TData.
        /// </summary>
        public TData GetData<TData>() where TData: class
        {
            return Data as TData;
        }
    }
}
