/*
 * Abstract holder whose subclasses expose rows as array properties, which reflection locates by
 * element type to list, read or replace.
 */
using Platform.EntityFramework.Abstract;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Platform.EntityFramework.Models
{
    public abstract class EntitySyncData
    {
        /// <summary>
        /// A List, not an array, so the reflection helpers below never see it.
        /// </summary>
        public List<EntityTombstone> Tombstones { get; set; }

        public virtual Type[] GetEntityTypes()
        {
            return GetType().GetProperties()
                            .Where(p => p.PropertyType.IsArray)
                            .Select(p => p.PropertyType.GetElementType())
                            .Where(p => typeof(IEntitySync).IsAssignableFrom(p))
                            .ToArray();
        }

        public virtual IEnumerable<EntitySync> GetRows(Type type)
        {
            // Matches the element type exactly and casts each row to EntitySync.
            return ((IEnumerable)GetType().GetProperties()
                            .FirstOrDefault(p => p.PropertyType.IsArray && p.PropertyType.GetElementType() == type)
                            .GetValue(this)).Cast<EntitySync>();
        }

        public virtual void SetRows(Type type, IEnumerable rows)
        {
            // Does nothing if no array property has this element type; rows must be assignable to
            // that property's array type.
            GetType().GetProperties()
                     .FirstOrDefault(p => p.PropertyType.IsArray && p.PropertyType.GetElementType() == type)
                     ?.SetValue(this, rows);
        }
    }
}
