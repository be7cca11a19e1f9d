/*
 * Names an entity by its metadata plus key values, with a comparison by content.
 */
using System.Linq.Expressions;

using Platform.Metadata;

namespace Platform.Metadata.Models
{
    public record EntityOrigin(IMetadataEntity EntityMetadata, params EntityKey[] Keys)
    {
        public override string ToString() => Keys.ToString(",", "[{0}]");
        /// <summary>
        /// Record equality compares the Keys arrays by reference. This method instead checks for
        /// the same metadata, an equal key count and that each key here appears in other; order is
        /// ignored, so [k1,k2] matches [k2,k1].
        /// </summary>
        public bool IsLike(EntityOrigin other)
        {
            if (other.EntityMetadata != EntityMetadata)
            {
                return false;
            }
            if (other.Keys.Length != Keys.Length)
            {
                return false;
            }
            foreach (var key in Keys)
            {
                if (!other.Keys.Any(k => k == key))
                {
                    return false;
                }
            }
            return true;
        }
    }
}
