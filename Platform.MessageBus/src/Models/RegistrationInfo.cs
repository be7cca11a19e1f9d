/*
 * Holds the slave and master topics a host registered, and prints them as a two-section list.
 */
using System.Linq;
using System.Text;

namespace Platform.MessageBus.Models
{
    public class RegistrationInfo
    {
        public TopicInfo[] SlaveTopics { get; set; }
        public TopicInfo[] MasterTopics { get; set; }

        /// <summary>
        /// Matches by name only, so any version counts; a null array gives false.
        /// </summary>
        public bool HasSlaveTopic(string topicName) => SlaveTopics?.Any(t => t.Name == topicName) ?? false;
        public bool HasMasterTopic(string topicName) => MasterTopics?.Any(t => t.Name == topicName) ?? false;

        public override string ToString()
        {
            var str = new StringBuilder();
            if (SlaveTopics?.Any() ?? false)
            {
                str.AppendLine("Slave Topics:");
                foreach (var topic in SlaveTopics)
                {
                    str.AppendLine($"  {topic}");
                }
            }
            if (MasterTopics?.Any() ?? false)
            {
                str.AppendLine("Master Topics:");
                foreach (var topic in MasterTopics)
                {
                    str.AppendLine($"  {topic}");
                }
            }
            // Trimming drops the final line break, and with both arrays null or empty the result
            // is an empty string. For example, one slave topic orders (2) prints a heading line
            // followed by "  orders (2)".
            return str.ToString().Trim('\r', '\n');
        }
    }    
}
