/*
 * Pairs an entity's metadata with its keys; IsLike matches by metadata reference and key set,
 * ignoring key order.
 */
using System.Linq;

namespace Platform.Metadata
{
    public record EntityOrigin(IMetadataEntity EntityMetadata, params EntityKey[] Keys)
    {
        public override string ToString() => Keys.ToString(",", "[{0}]");

        public bool IsLike(EntityOrigin other)
        {
            if (other.EntityMetadata != EntityMetadata)
                return false;

            // After the length check, only membership is tested, so [a,a] counts as like [a,b].
            if (other.Keys.Length != Keys.Length)
                return false;

            foreach (var key in Keys)
            {
                if (!other.Keys.Any(k => k == key))
                    return false;
            }

            return true;
        }
    }
}
