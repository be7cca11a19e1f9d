/*
 * Adds to EntityBase a nullable last change date and a last change origin of at most 50
 * characters.
 */
using Platform.EntityFramework.Abstract;
using System;
using System.ComponentModel.DataAnnotations;

namespace Platform.EntityFramework.Models
{
    public class EntitySync: EntityBase, IEntitySync
    {
        public DateTimeOffset? LastChangeDate { get; set; }

        [MaxLength(50)]
        public string LastChangeOrigin { get; set; }
    }
}
