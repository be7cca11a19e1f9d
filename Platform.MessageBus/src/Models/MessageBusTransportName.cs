using Platform.Extensions;

namespace Platform.MessageBus.Models
{
    /// <summary>
    /// Class is used to encapsulate host and instance names for
    /// one specific transport. Usually the form of hostname:instancename
    /// identifies a unique transport within a larger collection.
    /// </summary>
    public class MessageBusTransportName
    {
        public string HostName { get; set; }

        public string InstanceName { get; set; }

        /// <summary>
        /// The object casts avoid calling this operator recursively; two nulls are equal, one null
        /// is not.
        /// </summary>
        public static bool operator ==(MessageBusTransportName name1, MessageBusTransportName name2)
        {
            if ((object)name1 == null)
                return (object)name2 == null;

            return name1.Equals(name2);
        }
        public static bool operator !=(MessageBusTransportName name1, MessageBusTransportName name2)
        {
            return !(name1 == name2);
        }

        /// <summary>
        /// Both parts are compared with IsLike, not exact string equality; the hash below must stay
        /// consistent with whatever IsLike treats as alike.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj != null)
            {
                if (obj is MessageBusTransportName name)
                    return HostName.IsLike(name.HostName) && InstanceName.IsLike(name.InstanceName);
            }

            return false;
        }
        public override int GetHashCode()
        {
            // Trims and lowercases each part so names that differ only in case or outer spaces
            // share a hash; a null part contributes zero.
            return (HostName == null ? 0 : HostName.Trim().ToLower().GetHashCode()) ^
                   (InstanceName == null ? 0 : InstanceName.Trim().ToLower().GetHashCode());
        }
        public override string ToString()
        {
            return ":".Joins(HostName, InstanceName);
        }
    }
}
