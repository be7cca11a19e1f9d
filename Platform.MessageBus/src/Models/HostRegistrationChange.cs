/*
 * Compares one host's old and new registrations. A missing registration counts as empty topic
 * lists, and set differences of those lists give the added, removed and changed topics. Those
 * topic changes, together with route changes, decide HasChanges.
 */
namespace Platform.MessageBus.Models
{
    /// <summary>
    /// One host's registration before and after a change (null where the host was or is absent).
    /// </summary>
    public class HostRegistrationChange
    {
        public string HostFullName { get; set; } = "";
        public HostRegistration? OldRegistration { get; set; }
        public HostRegistration? NewRegistration { get; set; }

        public TopicInfo[] OldSlaveTopics => OldRegistration?.SlaveTopics ?? Array.Empty<TopicInfo>();
        public TopicInfo[] NewSlaveTopics => NewRegistration?.SlaveTopics ?? Array.Empty<TopicInfo>();
        public TopicInfo[] OldMasterTopics => OldRegistration?.MasterTopics ?? Array.Empty<TopicInfo>();
        public TopicInfo[] NewMasterTopics => NewRegistration?.MasterTopics ?? Array.Empty<TopicInfo>();

        /// <summary>
        /// Except uses TopicInfo's default equality and drops duplicates. For example, old [a, b]
        /// and new [b, c] give added [c] and removed [a].
        /// </summary>
        public TopicInfo[] AddedSlaveTopics => NewSlaveTopics.Except(OldSlaveTopics).ToArray();
        public TopicInfo[] RemovedSlaveTopics => OldSlaveTopics.Except(NewSlaveTopics).ToArray();
        /// <summary>
        /// Changed is added followed by removed, so the example above gives [c, a].
        /// </summary>
        public TopicInfo[] ChangedSlaveTopics => AddedSlaveTopics.Concat(RemovedSlaveTopics).Distinct().ToArray();

        public TopicInfo[] AddedMasterTopics => NewMasterTopics.Except(OldMasterTopics).ToArray();
        public TopicInfo[] RemovedMasterTopics => OldMasterTopics.Except(NewMasterTopics).ToArray();
        public TopicInfo[] ChangedMasterTopics => AddedMasterTopics.Concat(RemovedMasterTopics).Distinct().ToArray();

        /// <summary>
        /// The host came, went, or its routes differ.
        /// </summary>
        public bool IsRoutingChanged => (OldRegistration == null) != (NewRegistration == null)
            || !(OldRegistration?.Routes ?? Array.Empty<HostRoute>()).IsEqualTo(NewRegistration?.Routes ?? Array.Empty<HostRoute>());

        /// <summary>
        /// A host that appears or disappears counts as changed even with no topics, through
        /// IsRoutingChanged.
        /// </summary>
        public bool HasChanges => IsRoutingChanged || ChangedSlaveTopics.Length > 0 || ChangedMasterTopics.Length > 0;
    }
}
