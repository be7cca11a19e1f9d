/*
 * Concrete IEntityTombstone with the same shape and length limits as EntitySyncState, minus the
 * last sync origin.
 */
using Platform.EntityFramework.Abstract;
using System;
using System.ComponentModel.DataAnnotations;

namespace Platform.EntityFramework.Models
{
    public class EntityTombstone: IEntityTombstone
    {
        public Guid Id { get; set; }

        [Required]
        [MaxLength(255)]
        public string TableName { get; set; }

        /// <summary>
        /// Not nullable, unlike the change date on EntitySync.
        /// </summary>
        public DateTimeOffset LastChangeDate { get; set; }

        [Required]
        [MaxLength(50)]
        public string LastChangeOrigin { get; set; }
    }
}
