/*
 * Base for a sync payload whose subclasses expose one public array property per entity type, next
 * to a tombstone list and an identity count. Reflection over those properties finds the entity
 * types and reads or replaces rows by element type.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Models
{
    public abstract class EntitySyncData
    {
        public List<EntityTombstone> Tombstones { get; set; }

        /// <summary>How many rows the response carries over the identity counter.</summary>
        public long Identity { get; set; }

        /// <summary>
        /// Keeps only array properties whose element type implements IEntitySync, so an array such
        /// as byte[] is skipped.
        /// </summary>
        public virtual Type[] GetEntityTypes()
        {
            return this.GetType()
                       .GetProperties()
                       .Where(p => p.PropertyType.IsArray)
                       .Select(p => p.PropertyType.GetElementType())
                       .Where(p => typeof(IEntitySync).IsAssignableFrom(p))
                       .ToArray();
        }

        /// <summary>
        /// Matches the element type exactly. If no property matches, FirstOrDefault gives null and
        /// the GetValue call throws; Cast is lazy, so non-EntitySync items fail only when
        /// enumerated.
        /// </summary>
        public virtual IEnumerable<EntitySync> GetRows(Type entityType)
        {
            return ((IEnumerable)this.GetType()
                       .GetProperties()
                       .FirstOrDefault(p => p.PropertyType.IsArray         && p.PropertyType.GetElementType() == entityType)
                       .GetValue(this)).Cast<EntitySync>();
        }

        /// <summary>
        /// rows must be an array of exactly that element type or SetValue throws. An unmatched type
        /// is ignored through the null-conditional.
        /// </summary>
        public virtual void SetRows(Type entityType, IEnumerable rows)
        {
            this.GetType()
                .GetProperties()
                .FirstOrDefault(p => p.PropertyType.IsArray      && p.PropertyType.GetElementType() == entityType)?
                .SetValue(this, rows);
        }
    }
}
