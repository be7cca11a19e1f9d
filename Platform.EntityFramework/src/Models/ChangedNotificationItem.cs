/*
 * Immutable pair of an entity object and its EntityState, both set only through the constructor.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Models
{
    public class ChangedNotificationItem
    {
        public ChangedNotificationItem(EntityState state, object entity)
        {
            State = state;
            Entity = entity;
        }

        public EntityState State { get; }

        public object Entity { get; }
    }
}
