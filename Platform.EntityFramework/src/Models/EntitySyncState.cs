/*
 * Per-table sync record that does not derive from EntityBase, so it has no Timestamp concurrency
 * column. It tracks the last origin synced, the table name (up to 255 characters), the last
 * change's date and origin, and an identity counter.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Models
{
    public class EntitySyncState : IEntitySyncState
    {
        #region IEntitySyncState Members

        public Guid Id { get; set; }

        [Required]
        [MaxLength(50)]
        public string LastSyncOrigin { get; set; }

        [Required]
        [MaxLength(255)]
        public string TableName { get; set; }

        [Required]
        [MaxLength(50)]
        public string LastChangeOrigin { get; set; }

        public DateTimeOffset LastChangeDate { get; set; }

        /// <summary>The identity counter received from the origin so far.</summary>
        public long LastIdentity { get; set; }

        #endregion
    }
}
