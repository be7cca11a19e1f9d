/*
 * Identifies a topic by name and version, with value equality on both fields and a readable text
 * form.
 */
using System.Text;

namespace Platform.MessageBus.Models
{
    public class TopicInfo
    {
        public string Name { get; set; }
        public string Version { get; set; }

        /// <summary>
        /// Goes through Equals, so a null left operand gives false even when the right operand is
        /// also null.
        /// </summary>
        public static bool operator ==(TopicInfo left, TopicInfo right) => left?.Equals(right) ?? false;
        public static bool operator !=(TopicInfo left, TopicInfo right) => !(left == right);


        #region object implementation

        public override bool Equals(object other) => Equals(other as TopicInfo);

        public bool Equals(TopicInfo other)
        {
            if (other is null) return false;
            return (other.Name == Name) && (other.Version == Version);
        }

        /// <summary>
        /// Uses the same two fields as Equals, so equal topics hash equally.
        /// </summary>
        public override int GetHashCode() => System.HashCode.Combine(Name?.GetHashCode() ?? 0, Version?.GetHashCode() ?? 0);

        /// <summary>
        /// Name orders with Version 2 prints "orders (2)"; a null or empty version prints the name
        /// alone.
        /// </summary>
        public override string ToString()
        {
            var format = new StringBuilder();
            format.Append(Name);
            if (!string.IsNullOrEmpty(Version))
            {
                format.Append(" (").Append(Version).Append(")");
            }
            return format.ToString();
        }

        #endregion
    }    
}
