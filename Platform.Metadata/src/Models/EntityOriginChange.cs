/*
 * Pairs an old and a new origin array to describe a change between them.
 */
using System.Linq.Expressions;

using Platform.Metadata;

namespace Platform.Metadata.Models
{
    public record EntityOriginChange(EntityOrigin[] oldValue, EntityOrigin[] newValue)
    {
    }
}
