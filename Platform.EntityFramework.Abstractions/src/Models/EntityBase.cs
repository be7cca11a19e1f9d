/*
 * Abstract base giving entities a Guid primary key and a Timestamp-annotated row-version byte
 * array.
 */
using Platform.EntityFramework.Abstract;
using System;
using System.ComponentModel.DataAnnotations;

namespace Platform.EntityFramework.Models
{
    public abstract class EntityBase : IEntityBase
    {
        [Key]
        public Guid Id { get; set; }

        [Timestamp]
        public byte[] Timestamp { get; set; }
    }
}
