namespace Platform.MessageBus.Models
{
    /// <summary>
    /// What a host offers (slave topics) and uses (master topics), with the routes that reach it.
    /// </summary>
    public class HostRegistration
    {
        public string HostFullName { get; set; } = "";
        public HostRoute[]? Routes { get; set; }
        public TopicInfo[]? SlaveTopics { get; set; }
        public TopicInfo[]? MasterTopics { get; set; }

        /// <summary>
        /// The cheapest route (the first on equal cost), or null when the host has none.
        /// </summary>
        public HostRoute? GetRoute() => Routes?.OrderBy(r => r.Cost).FirstOrDefault();

        public bool HasSlaveTopic(string? topicName) => SlaveTopics?.Any(t => t.Name == topicName) ?? false;

        public bool HasMasterTopic(string? topicName) => MasterTopics?.Any(t => t.Name == topicName) ?? false;

        public override string ToString() =>
            $"{HostFullName} slave [{string.Join(", ", SlaveTopics ?? Array.Empty<TopicInfo>())}] master [{string.Join(", ", MasterTopics ?? Array.Empty<TopicInfo>())}] routes [{string.Join(", ", Routes ?? Array.Empty<HostRoute>())}]";
    }
}
