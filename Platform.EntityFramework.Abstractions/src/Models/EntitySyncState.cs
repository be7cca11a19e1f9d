/*
 * Concrete IEntitySyncState with required origin and table fields, origins capped at 50 characters
 * and table names at 255.
 */
using Platform.EntityFramework.Abstract;
using System;
using System.ComponentModel.DataAnnotations;

namespace Platform.EntityFramework.Models
{
    public class EntitySyncState: IEntitySyncState
    {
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

        /// <summary>
        /// Not nullable here, unlike the change date on EntitySync.
        /// </summary>
        public DateTimeOffset LastChangeDate { get; set; }
    }
}
