/*
 * Record of a row Id in a named table with the date and origin of its last change. It has no
 * Timestamp column, and its Id has no [Key] attribute, so EF makes it the key by its naming
 * convention.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Models
{
    public class EntityTombstone : IEntityTombstone
    {
        #region IEntityTombstone Members

        public Guid Id { get; set; }

        [Required]
        [MaxLength(255)]
        public string TableName { get; set; }

        public DateTimeOffset LastChangeDate { get; set; }

        [Required]
        [MaxLength(50)]
        public string LastChangeOrigin { get; set; }

        #endregion
    }
}
