/*
 * Sync-aware entity base that adds to EntityBase's key and timestamp the last change date and
 * origin, plus the site last received from.
 */
using System;
using System.ComponentModel.DataAnnotations;
using Platform.EntityFramework.Abstract;

namespace Platform.EntityFramework.Models
{
    public class EntitySync : EntityBase, IEntitySync
    {
        #region IEntitySync Members

        public DateTimeOffset LastChangeDate { get; set; }

        /// <summary>
        /// Required makes EF map a non-nullable column, and MaxLength caps the stored origin at 50
        /// characters.
        /// </summary>
        [Required]
        [MaxLength(50)]
        public string LastChangeOrigin { get; set; }

        /// <summary>The site this row was last received from.</summary>
        [MaxLength(50)]
        public string LastSyncOrigin { get; set; }

        #endregion
    }
}
