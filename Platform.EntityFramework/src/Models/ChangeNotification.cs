/*
 * Immutable pair of an Entity Framework entity state and the entity object it describes, both
 * fixed in the constructor.
 */
using Microsoft.EntityFrameworkCore;

namespace Platform.EntityFramework.Models
{
    public class ChangeNotification
    {
        public ChangeNotification(EntityState state, object entity)
        {
            State  = state;
            Entity = entity;
        }

        public EntityState State { get; }
        public object      Entity { get; }
    }
}
